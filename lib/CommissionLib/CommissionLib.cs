namespace CommissionLib
{
    public class CommissionLib
    {
    }
    public class IB_WLTDEPT_Args
    {
    }
    public delegate void IBWLT_Trans_Hdlr(object sender, IB_WLTDEPT_Args e);
}
