namespace VerificationAPI
{
    public class VerificationAPI
    {
    }
}
