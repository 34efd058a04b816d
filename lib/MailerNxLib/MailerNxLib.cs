namespace MailerNxLib
{
    public class MailerNxLib
    {
    }
}
