namespace AuthenticationAPI
{
    public class AuthenticationAPI
    {
    }
}
