namespace UserKYCAPI
{
    public class UserKYCAPI
    {
    }
}
