/*
 * Tests ExecutiveLib directly over a fresh TestDb, so no state is shared between tests. Each test
 * first adds an admin with ADD_EXECUTVE_RET, whose Result is the new executive id, and uses that
 * id as the creator or actor in later calls. They check that login and password changes work, that
 * a taken email is refused, and that role default permits pass to a new executive and stop
 * applying once a sub-department is withheld.
 */
using System.Collections.Generic;
using StructNxLib;
using Xunit;

namespace Bravifen.Tests
{
    public class ExecutiveLibTests
    {
        /// <summary>
        /// Each test passes a new TestDb, so ids and emails from one test never meet another; the
        /// library takes the logger, the database and a log file name.
        /// </summary>
        private static ExecutiveLib.ExecutiveLib NewLib(TestDb oDb)
        {
            return new ExecutiveLib.ExecutiveLib(oDb.Logger, oDb.DB, "Executive.log");
        }

        /// <summary>
        /// Builds an enabled executive called Ann; createdBy 0 is used only for the first admin,
        /// which has no creator.
        /// </summary>
        private static EXECUTIVE_INFO Exec(string email, string password, EXEC_ROLE_TYPE oRole, int createdBy)
        {
            return new EXECUTIVE_INFO { Name = "Ann", Email = email, Password = password, oRole = oRole, Status = ENABLE_DISABLE.ENABLED, CreatedBy = createdBy };
        }

        [Fact]
        public void Login_refuses_a_wrong_password_and_follows_a_password_change()
        {
            ExecutiveLib.ExecutiveLib oLib = NewLib(new TestDb());
            int admin = oLib.ADD_EXECUTVE_RET(Exec("boss@example.com", "first-pass", EXEC_ROLE_TYPE.ADMIN, 0)).Result;
            Assert.True(admin > 0);

            // The login differs from the stored email only in letter case and still succeeds, so
            // the email match ignores case.
            EXEC_LOGIN_RESP oOk = oLib.LOGIN_EXECUTIVE_v2(new LOGIN_INFO { Login = "Boss@Example.com", Password = "first-pass" });
            Assert.Equal(admin, oOk.ExecID);
            Assert.Equal(EXEC_ROLE_TYPE.ADMIN, oOk.oRole);
            // This password differs from the stored one only in case and is refused, so passwords
            // are compared exactly.
            Assert.Equal(0, oLib.LOGIN_EXECUTIVE_v2(new LOGIN_INFO { Login = "boss@example.com", Password = "First-pass" }).ExecID);
            // LOGIN_EXECUTIVE gives the executive id in Result and 0 when no executive has that
            // login.
            Assert.Equal(0, oLib.LOGIN_EXECUTIVE(new LOGIN_INFO { Login = "nobody@example.com", Password = "first-pass" }).Result);

            // A wrong old password changes nothing.
            Assert.False(oLib.CHANGE_EXEC_PWD(new LOGIN_CHNG_PWD { CreatedBy = admin, ExecID = admin, Old_Pwd = "guess", New_Pwd = "second-pass" }).Result);
            // The failed change must leave the first password working.
            Assert.Equal(admin, oLib.LOGIN_EXECUTIVE(new LOGIN_INFO { Login = "boss@example.com", Password = "first-pass" }).Result);

            Assert.True(oLib.CHANGE_EXEC_PWD(new LOGIN_CHNG_PWD { CreatedBy = admin, ExecID = admin, Old_Pwd = "first-pass", New_Pwd = "second-pass" }).Result);
            Assert.Equal(admin, oLib.LOGIN_EXECUTIVE(new LOGIN_INFO { Login = "boss@example.com", Password = "second-pass" }).Result);
            // After a successful change the old password no longer logs in.
            Assert.Equal(0, oLib.LOGIN_EXECUTIVE(new LOGIN_INFO { Login = "boss@example.com", Password = "first-pass" }).Result);
        }

        [Fact]
        public void A_taken_login_is_refused_and_only_existing_executives_validate()
        {
            ExecutiveLib.ExecutiveLib oLib = NewLib(new TestDb());
            int admin = oLib.ADD_EXECUTVE_RET(Exec("boss@example.com", "pw", EXEC_ROLE_TYPE.ADMIN, 0)).Result;

            // The email has a leading space and different case, yet counts as taken, so the check
            // trims and ignores case before comparing.
            Ret_BOOL oDup = oLib.ADD_EXECUTVE(Exec(" BOSS@example.com", "other", EXEC_ROLE_TYPE.EXECUTIVE, admin));
            Assert.False(oDup.Result);
            Assert.Contains("taken", oDup.MSG_USER);
            Assert.Equal(admin, oLib.LOGIN_EXECUTIVE(new LOGIN_INFO { Login = "boss@example.com", Password = "pw" }).Result);

            Assert.True(oLib.VALIDATE_EXEC_EXIST(admin));
            // No executive was added after the admin in this database, so admin + 1 names no one.
            Assert.False(oLib.VALIDATE_EXEC_EXIST(admin + 1));
            Assert.Equal(admin, oLib.GET_ADMIN_ID());
        }

        [Fact]
        public void A_partner_created_from_role_defaults_gets_them_and_logs_in_once_a_password_is_set()
        {
            ExecutiveLib.ExecutiveLib oLib = NewLib(new TestDb());
            int admin = oLib.ADD_EXECUTVE_RET(Exec("boss@example.com", "pw", EXEC_ROLE_TYPE.ADMIN, 0)).Result;
            Assert.True(oLib.ADD_EXECH_MASTER(new EXEC_DEPT_MASTER { Name = "Finance", CreatedBy = admin }).Result);
            // The fresh database holds only Finance, so the first entry is that department.
            int master = oLib.GET_EXECH_MASTER("", 0)[0].MasterID;
            Assert.True(oLib.ADD_EXEC_SUB_MASTER(new EXEC_DEPT_MASTER_SUB { MasterID = master, Name = "Deposits", CreatedBy = admin }).Result);
            int sub = oLib.GET_EXECH_SUB_MASTER("", master, 0)[0].SubMasterID;
            // sub + 1 is not a sub-department of master, so the whole role permit is refused and
            // nothing is stored.
            Assert.False(oLib.ADD_HIER_PERMIT(new EXEC_ROLE_PR { oRole = EXEC_ROLE_TYPE.PARTNER, lstPermit = new List<EXEC_PERMITs> { new EXEC_PERMITs { MasterID = master, SubMasters = new List<int> { sub + 1 } } } }).Result);
            Assert.True(oLib.ADD_HIER_PERMIT(new EXEC_ROLE_PR { oRole = EXEC_ROLE_TYPE.PARTNER, lstPermit = new List<EXEC_PERMITs> { new EXEC_PERMITs { MasterID = master, SubMasters = new List<int> { sub } } } }).Result);

            // As ADD_PARTNER does: the role's defaults become the new executive's permits, no password given.
            EXECUTIVE_HIER_GET oHier = oLib.GET_HIER_DEFAULT_ROLES(EXEC_ROLE_TYPE.PARTNER)[0];
            // A null password stands for a partner that was given no password.
            EXECUTIVE_INFO oInfo = Exec("partner@example.com", null, EXEC_ROLE_TYPE.PARTNER, 0);
            oInfo.lstPermit = new List<EXEC_PERMITs>();
            foreach (EXEC_PERMIT_RO oPermit in oHier.lstPermit)
                oInfo.lstPermit.Add(new EXEC_PERMITs { MasterID = oPermit.MasterID, SubMasters = oPermit.SubMasters.ConvertAll(s => s.SubMasterID) });
            int partner = oLib.ADD_EXECUTVE_RET(oInfo).Result;
            Assert.True(partner > 0);

            EXECUTIVE_INFO_RO oRead = oLib.GET_EXECUTIVE_BYID_V2(new LOGIN_PERMIT_INFO { CreatedBy = admin, ExecID = partner });
            Assert.Equal(master, Assert.Single(oRead.lstPermit).MasterID);
            Assert.Equal(sub, Assert.Single(oRead.lstPermit[0].SubMasters).SubMasterID);

            // A withheld sub-department is no longer in force.
            Assert.True(oLib.UPDATE_EXECH_SUB_PERMIT(new EXEC_SUB_PERMIT { MasterID = master, SubMasterID = sub, Permit = ENABLE_DISABLE.DISABLED }).Result);
            Assert.Empty(oLib.GET_EXECUTIVE_BYID_V2(new LOGIN_PERMIT_INFO { CreatedBy = admin, ExecID = partner }).lstPermit);

            // An executive created without a password cannot log in with an empty one.
            Assert.Equal(0, oLib.LOGIN_EXECUTIVE_v2(new LOGIN_INFO { Login = "partner@example.com", Password = "" }).ExecID);
            // No Old_Pwd is given: the admin, as CreatedBy, sets the password for the partner it
            // did not create.
            Assert.True(oLib.CHANGE_EXEC_PWD(new LOGIN_CHNG_PWD { CreatedBy = admin, ExecID = partner, New_Pwd = "partner-pw" }).Result);
            EXEC_LOGIN_RESP oLogin = oLib.LOGIN_EXECUTIVE_v2(new LOGIN_INFO { Login = "partner@example.com", Password = "partner-pw" });
            Assert.Equal(partner, oLogin.ExecID);
            Assert.Equal(EXEC_ROLE_TYPE.PARTNER, oLogin.oRole);
        }
    }
}
