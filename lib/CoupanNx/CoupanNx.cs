namespace CoupanNx
{
    public class CoupanNx
    {
    }
}
