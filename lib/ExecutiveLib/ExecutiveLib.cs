namespace ExecutiveLib
{
    public class ExecutiveLib
    {
    }
}
