using System;
using System.Collections.Generic;

namespace AuthenticationAPI
{
    public class SESSION_CREATE
    {
    }

    public class SESSION_RET
    {
    }

}
