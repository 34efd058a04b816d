namespace MT5ManagerAPI
{
    public class MT5ManagerAPI
    {
    }
    public class MT5ConnectArgs
    {
    }
    public delegate void MT5ConnectHdlr(object sender, MT5ConnectArgs e);
}
