namespace SupportTicketNxLib
{
    public class SupportTicketNxLib
    {
    }
}
