namespace MessageNxLib
{
    public class MessageNxLib
    {
    }
}
