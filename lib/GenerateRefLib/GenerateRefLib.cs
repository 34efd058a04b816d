namespace GenerateRefLib
{
    public class GenerateRefLib
    {
    }
}
