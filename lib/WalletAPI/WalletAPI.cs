namespace WalletAPI
{
    public class WalletAPI
    {
    }
}
