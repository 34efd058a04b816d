namespace DepositLib
{
    public class DepositLib
    {
    }
}
