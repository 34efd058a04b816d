/*
 * Manages back-office executives and the department permits that decide what each one may use.
 * Public methods check their input, call private helpers that read rows into ExecRow, and write
 * through the one connection that Conn() reopens as needed; every exception becomes a logged
 * failure result. Authority follows CreatedBy: CanManage lets an enabled admin act on anyone, and
 * any other executive only on the executives it created directly. Permit lists pass
 * ValidatePermits before ReplacePermits swaps the stored rows. Executive reads go through
 * GetEffectivePermits, which keeps only enabled departments and permitted sub-departments, and
 * AddPermit then groups the rows per department.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;
using StructNxLib;

namespace ExecutiveLib
{
    // The back office's staff: executives (login by email, salted PBKDF2 password hashes, role, creator),
    // departments (tbl_Exec_Dept_Master) and their sub-departments with permits (tbl_Exec_Dept_Sub),
    // the departments each executive may use (tbl_Exec_Permit) and the default permits of each role (tbl_Exec_Hier_Permit).
    public class ExecutiveLib
    {
        /// <summary>
        /// This count is written into each new hash string. VerifyPassword reads the count back
        /// from the stored string, so changing this constant affects only hashes made afterwards.
        /// </summary>
        private const int Pbkdf2Iterations = 100000;
        /// <summary>
        /// Used as CreatedOn when that column is NULL, and as the zero point for Tm_Secs in ToInfo.
        /// </summary>
        private static readonly DateTime dtEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

        private readonly LoggerNxLib.LoggerNxLib oLogMsg;
        /// <summary>
        /// Opened in the constructor and left null if that fails. Every query gets it through
        /// Conn(), which reopens it whenever it is not open.
        /// </summary>
        private readonly SqlConnection oConnection;
        /// <summary>
        /// Held around each duplicate check together with its insert (executives, departments,
        /// sub-departments), so two calls on this object cannot both pass the check. It orders only
        /// calls made on the same instance.
        /// </summary>
        private readonly object oAddLock = new object();

        public ExecutiveLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string logFile)
        {
            oLogMsg = new LoggerNxLib.LoggerNxLib(oLoggerINI, oDBConfig, logFile);
            try
            {
                oConnection = oDBConfig.OpenConnection();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ExecutiveLib(): " + ex.Message, LogItemSeverity.ERROR);
            }
        }

        #region ******* EXECUTIVES *******

        /// <summary>
        /// Result is true only for a positive new id. MSG_USER carries AddExecutive's reason, or a
        /// generic failure text when something throws.
        /// </summary>
        public Ret_BOOL ADD_EXECUTVE(EXECUTIVE_INFO oExec)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                string msg;
                int execId = AddExecutive(oExec, out msg);
                oRet.Result = execId > 0;
                oRet.MSG_USER = msg;
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to add executive ";
                oLogMsg.logMsg("ADD_EXECUTVE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Returns the new id. When the add is refused or throws, Result is left as constructed,
        /// and the refusal reason is logged rather than returned.
        /// </summary>
        public Ret_INT ADD_EXECUTVE_RET(EXECUTIVE_INFO oExec)
        {
            Ret_INT oRet = new Ret_INT();
            try
            {
                string msg;
                oRet.Result = AddExecutive(oExec, out msg);
                if (oRet.Result <= 0)
                    oLogMsg.logMsg("ADD_EXECUTVE_RET(): " + msg, LogItemSeverity.ERROR);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_EXECUTVE_RET(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // True when the executive id is on file and not disabled.
        public bool VALIDATE_EXEC_EXIST(int ExecID)
        {
            try
            {
                ExecRow oRow = GetExecRow(ExecID);
                // Only DISABLED counts as off; any other stored status passes. Ids of zero or less
                // and unknown ids give false without an error.
                return oRow != null && oRow.Status != ENABLE_DISABLE.DISABLED;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("VALIDATE_EXEC_EXIST(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return false;
        }

        /// <summary>
        /// Result is set to the ExecID only on success. On a refused login or an exception it keeps
        /// its constructed value, and the caller cannot tell which case occurred.
        /// </summary>
        public Ret_INT LOGIN_EXECUTIVE(LOGIN_INFO oLogin)
        {
            Ret_INT oRet = new Ret_INT();
            try
            {
                ExecRow oRow = Authenticate(oLogin);
                if (oRow != null)
                    oRet.Result = oRow.ExecID;
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("LOGIN_EXECUTIVE(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Runs the same check as LOGIN_EXECUTIVE. On failure the response keeps its constructed
        /// values.
        /// </summary>
        public EXEC_LOGIN_RESP LOGIN_EXECUTIVE_v2(LOGIN_INFO oLogin)
        {
            EXEC_LOGIN_RESP oRet = new EXEC_LOGIN_RESP();
            try
            {
                ExecRow oRow = Authenticate(oLogin);
                if (oRow != null)
                {
                    oRet.ExecID = oRow.ExecID;
                    oRet.CreatedBy = oRow.CreatedBy;
                    oRet.oRole = oRow.oRole;
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("LOGIN_EXECUTIVE_v2(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The executive changes their own password with the old one; an admin or the executive's creator resets it without.
        public Ret_BOOL CHANGE_EXEC_PWD(LOGIN_CHNG_PWD oChangePwd)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oChangePwd == null) return oRet;
                // An ExecID of 0 targets the requester (CreatedBy), which leads into the
                // old-password branch. With CreatedBy 5 and ExecID 0 the target is 5, and the old
                // password is needed. With ExecID 9, which 5 created, the password is reset
                // without the old one. If 6 created 9 and 5 is not an enabled admin, the change is
                // refused.
                int targetId = oChangePwd.ExecID > 0 ? oChangePwd.ExecID : oChangePwd.CreatedBy;
                ExecRow oTarget = GetExecRow(targetId);
                if (oTarget == null)
                {
                    oRet.MSG_USER = "Executive not found ";
                    return oRet;
                }
                if (string.IsNullOrEmpty(oChangePwd.New_Pwd))
                {
                    oRet.MSG_USER = "New password is required ";
                    return oRet;
                }

                // An executive stored with no password (a NULL hash) fails this check. Only an
                // admin or that executive's creator can then set a first password.
                if (oChangePwd.CreatedBy == targetId)
                {
                    if (!VerifyPassword(oChangePwd.Old_Pwd, oTarget.PasswordHash))
                    {
                        oRet.MSG_USER = "Old password does not match ";
                        oLogMsg.logMsg("CHANGE_EXEC_PWD(): wrong old password for #" + targetId.ToString(), LogItemSeverity.Warning);
                        return oRet;
                    }
                }
                else if (!CanManage(oChangePwd.CreatedBy, oTarget))
                {
                    oRet.MSG_USER = "Not allowed to change this executive's password ";
                    oLogMsg.logMsg("CHANGE_EXEC_PWD(): #" + oChangePwd.CreatedBy.ToString() + " may not change #" + targetId.ToString(), LogItemSeverity.Warning);
                    return oRet;
                }

                string sql = "update tbl_Executives set [Password] = @Password, [UpdatedOn] = @UpdatedOn where [ExecID] = @ExecID";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    // A new salt and hash are made on every change. Result is true only when the
                    // row was updated.
                    command.Parameters.Add("@Password", HashPassword(oChangePwd.New_Pwd));
                    command.Parameters.Add("@UpdatedOn", DateTime.UtcNow);
                    command.Parameters.Add("@ExecID", targetId);
                    oRet.Result = command.ExecuteNonQuery() > 0;
                }
                oRet.MSG_USER = oRet.Result ? "Password changed successfully " : "Failed to change password ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to change password ";
                oLogMsg.logMsg("CHANGE_EXEC_PWD(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The executives the requester sees: all for an admin, else the team the requester created;
        // a supervisor id narrows the list to the team that supervisor created.
        public List<EXECUTIVE_INFO_RO> GET_EXECUTIVE_v2(int LoginID, int TeamSupervisorID)
        {
            List<EXECUTIVE_INFO_RO> lstRet = new List<EXECUTIVE_INFO_RO>();
            try
            {
                ExecRow oRequester = GetExecRow(LoginID);
                // An unknown or disabled requester gets an empty list with no error.
                if (oRequester == null || oRequester.Status == ENABLE_DISABLE.DISABLED) return lstRet;

                bool bAdmin = oRequester.oRole == EXEC_ROLE_TYPE.ADMIN;
                int teamOf = 0;
                // An admin with no supervisor gets teamOf 0, so no filter applies and every
                // executive is listed. A non-admin 7 with no supervisor gets the rows whose
                // CreatedBy is 7. Non-admin 7 with supervisor 12 is allowed only when 12 is 7 or
                // was created by 7, and then gets the rows whose CreatedBy is 12. Teams two levels
                // down come back empty.
                if (TeamSupervisorID > 0)
                {
                    if (!bAdmin && TeamSupervisorID != LoginID)
                    {
                        ExecRow oSupervisor = GetExecRow(TeamSupervisorID);
                        if (oSupervisor == null || oSupervisor.CreatedBy != LoginID) return lstRet;
                    }
                    teamOf = TeamSupervisorID;
                }
                else if (!bAdmin)
                    teamOf = LoginID;

                // The list is a team, so the requester's own row appears only in an admin's
                // unfiltered list or when its CreatedBy equals its own id.
                string sql = "select " + ExecColumns + " from tbl_Executives";
                if (teamOf > 0) sql += " where [CreatedBy] = @TeamOf";
                sql += " order by [ExecID]";

                List<ExecRow> lstRows = new List<ExecRow>();
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    // @TeamOf is added even when the where clause is absent; in that case the
                    // query does not use it.
                    command.Parameters.Add("@TeamOf", teamOf);
                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        while (oReader.Read())
                            lstRows.Add(ReadExecRow(oReader));
                    }
                }

                // The permits of all executives are loaded in one query and matched by id, not
                // with one query per row. An executive with no permit in force gets an empty list.
                Dictionary<int, List<EXEC_PERMIT_RO>> htPermits = GetEffectivePermits(0);
                foreach (ExecRow oRow in lstRows)
                {
                    List<EXEC_PERMIT_RO> lstPermit;
                    if (!htPermits.TryGetValue(oRow.ExecID, out lstPermit)) lstPermit = new List<EXEC_PERMIT_RO>();
                    lstRet.Add(ToInfo(oRow, lstPermit));
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_EXECUTIVE_v2(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        // One executive with the permits in force (enabled departments and sub-departments), for the executive
        // themself, their creator or an admin; ExecID 0 means the requester (CreatedBy) themself.
        public EXECUTIVE_INFO_RO GET_EXECUTIVE_BYID_V2(LOGIN_PERMIT_INFO oPermit)
        {
            EXECUTIVE_INFO_RO oRet = new EXECUTIVE_INFO_RO();
            // An unknown target and a refused request both return this empty object, so the caller
            // sees the same shape in both cases.
            oRet.lstPermit = new List<EXEC_PERMIT_RO>();
            try
            {
                if (oPermit == null) return oRet;
                int targetId = oPermit.ExecID > 0 ? oPermit.ExecID : oPermit.CreatedBy;
                ExecRow oRow = GetExecRow(targetId);
                if (oRow == null) return oRet;
                if (oPermit.CreatedBy != targetId && !CanManage(oPermit.CreatedBy, oRow))
                {
                    oLogMsg.logMsg("GET_EXECUTIVE_BYID_V2(): #" + oPermit.CreatedBy.ToString() + " may not read #" + targetId.ToString(), LogItemSeverity.Warning);
                    return oRet;
                }

                List<EXEC_PERMIT_RO> lstPermit;
                // Passing targetId limits the permit query to this one executive.
                if (!GetEffectivePermits(targetId).TryGetValue(targetId, out lstPermit)) lstPermit = new List<EXEC_PERMIT_RO>();
                oRet = ToInfo(oRow, lstPermit);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_EXECUTIVE_BYID_V2(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// For an unknown id, or an id of zero or less, Name is "" and oType keeps its constructed
        /// value. Status is not checked, so a disabled executive still returns its name and role.
        /// </summary>
        public EXEC_INFO_SNAP GET_EXEC_INFO_BY_ID(int ExecID)
        {
            EXEC_INFO_SNAP oRet = new EXEC_INFO_SNAP();
            oRet.Name = "";
            try
            {
                ExecRow oRow = GetExecRow(ExecID);
                if (oRow != null)
                {
                    oRet.oType = oRow.oRole;
                    oRet.Name = oRow.Name;
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_EXEC_INFO_BY_ID(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The first enabled admin executive, 0 when there is none.
        public int GET_ADMIN_ID()
        {
            try
            {
                // The order by makes this the lowest ExecID among the enabled admins.
                string sql = "select top 1 [ExecID] from tbl_Executives where [Role] = @Role and [Status] <> @Disabled order by [ExecID]";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@Role", EXEC_ROLE_TYPE.ADMIN);
                    command.Parameters.Add("@Disabled", ENABLE_DISABLE.DISABLED);
                    object oId = command.ExecuteScalar();
                    if (oId != null && oId != DBNull.Value)
                        return Convert.ToInt32(oId);
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADMIN_ID(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return 0;
        }

        #endregion

        #region ******* PERMITS *******

        // Replaces the departments and sub-departments an executive may use.
        public Ret_BOOL ADD_EXEC_PERMIT(EXEC_USER_PR oPermit)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oPermit == null) return oRet;
                if (GetExecRow(oPermit.ExecID) == null)
                {
                    oRet.MSG_USER = "Executive not found ";
                    return oRet;
                }
                List<int[]> lstPairs;
                string msg;
                // A null or empty lstPermit passes validation with no pairs, so ReplacePermits
                // then deletes all of the executive's permits.
                if (!ValidatePermits(oPermit.lstPermit, out lstPairs, out msg))
                {
                    oRet.MSG_USER = msg;
                    return oRet;
                }
                // The old rows are deleted and the new ones inserted in a single command.
                ReplacePermits("tbl_Exec_Permit", "ExecID", oPermit.ExecID, lstPairs);
                oRet.Result = true;
                oRet.MSG_USER = "Executive permits saved successfully ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to save executive permits ";
                oLogMsg.logMsg("ADD_EXEC_PERMIT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Replaces the default permits of a role (given to an executive of that role when it is created from them).
        public Ret_BOOL ADD_HIER_PERMIT(EXEC_ROLE_PR oExecPermit)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oExecPermit == null) return oRet;
                // Enum.IsDefined refuses numbers that have no named member.
                if (!Enum.IsDefined(typeof(EXEC_ROLE_TYPE), oExecPermit.oRole))
                {
                    oRet.MSG_USER = "Invalid role ";
                    return oRet;
                }
                List<int[]> lstPairs;
                string msg;
                if (!ValidatePermits(oExecPermit.lstPermit, out lstPairs, out msg))
                {
                    oRet.MSG_USER = msg;
                    return oRet;
                }
                // The role's int value is the owner key in tbl_Exec_Hier_Permit. An empty list
                // clears the role's rows.
                ReplacePermits("tbl_Exec_Hier_Permit", "Role", (int)oExecPermit.oRole, lstPairs);
                oRet.Result = true;
                oRet.MSG_USER = "Role permits saved successfully ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to save role permits ";
                oLogMsg.logMsg("ADD_HIER_PERMIT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The role's default permits: one entry for the role (its list empty when none are set), none for an unknown role.
        public List<EXECUTIVE_HIER_GET> GET_HIER_DEFAULT_ROLES(EXEC_ROLE_TYPE oRole)
        {
            List<EXECUTIVE_HIER_GET> lstRet = new List<EXECUTIVE_HIER_GET>();
            try
            {
                if (!Enum.IsDefined(typeof(EXEC_ROLE_TYPE), oRole)) return lstRet;
                EXECUTIVE_HIER_GET oHier = new EXECUTIVE_HIER_GET();
                oHier.oRole = oRole;
                oHier.lstPermit = new List<EXEC_PERMIT_RO>();

                // Rows are read as stored. Unlike GetEffectivePermits, this query does not filter
                // out disabled departments or withheld sub-departments.
                string sql = "select [MasterID], [SubMasterID] from tbl_Exec_Hier_Permit where [Role] = @Role order by [MasterID], [SubMasterID]";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@Role", oRole);
                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        while (oReader.Read())
                            AddPermit(oHier.lstPermit, Convert.ToInt32(oReader.GetValue(0)), Convert.ToInt32(oReader.GetValue(1)));
                    }
                }
                // The role's entry is added only when the query succeeds; an exception returns the
                // empty list.
                lstRet.Add(oHier);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_HIER_DEFAULT_ROLES(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        #endregion

        #region ******* DEPARTMENTS *******

        public Ret_BOOL ADD_EXECH_MASTER(EXEC_DEPT_MASTER oExecMaster)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oExecMaster == null) return oRet;
                // The name is trimmed before both the check and the insert, so "  Sales " is
                // stored as "Sales".
                string name = oExecMaster.Name == null ? "" : oExecMaster.Name.Trim();
                if (name.Length == 0)
                {
                    oRet.MSG_USER = "Department name is required ";
                    return oRet;
                }
                lock (oAddLock)
                {
                    // The comparison ignores case because lower() is applied to both sides, so
                    // "Sales" blocks "SALES".
                    if (Count("select count(*) from tbl_Exec_Dept_Master where lower([Name]) = lower(@Name)", "@Name", name) > 0)
                    {
                        oRet.MSG_USER = "Department already exists ";
                        return oRet;
                    }
                    string sql = "insert into tbl_Exec_Dept_Master ([Name], [Status], [CreatedBy], [CreatedOn]) values (@Name, @Status, @CreatedBy, @CreatedOn)";
                    using (SqlCommand command = new SqlCommand(sql, Conn()))
                    {
                        command.Parameters.Add("@Name", name);
                        // Any status other than DISABLED is stored as ENABLED. CreatedBy is stored
                        // without checking that it names an executive.
                        command.Parameters.Add("@Status", StatusOrEnabled(oExecMaster.Status));
                        command.Parameters.Add("@CreatedBy", oExecMaster.CreatedBy);
                        command.Parameters.Add("@CreatedOn", DateTime.UtcNow);
                        command.ExecuteNonQuery();
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Department added successfully ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to add department ";
                oLogMsg.logMsg("ADD_EXECH_MASTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Enables or disables a department; the permits of a disabled department are not in force.
        public Ret_BOOL UPDATE_EXECH_MASTER(EXEC_DEPT_MASTER_STATUS oMasterStat)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oMasterStat == null) return oRet;
                string sql = "update tbl_Exec_Dept_Master set [Status] = @Status where [MasterID] = @MasterID";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@Status", StatusOrEnabled(oMasterStat.Status));
                    command.Parameters.Add("@MasterID", oMasterStat.MasterID);
                    // Result is false when no department has this MasterID.
                    oRet.Result = command.ExecuteNonQuery() > 0;
                }
                oRet.MSG_USER = oRet.Result ? "Department updated successfully " : "Department not found ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to update department ";
                oLogMsg.logMsg("UPDATE_EXECH_MASTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Deletes a department with its sub-departments and every permit that names them.
        public Ret_BOOL DEL_EXECH_MASTER(string Key, int MasterID)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (Count("select count(*) from tbl_Exec_Dept_Master where [MasterID] = @MasterID", "@MasterID", MasterID) == 0)
                {
                    oRet.MSG_USER = "Department not found ";
                    return oRet;
                }
                // Deleting by MasterID from both permit tables also removes the rows for this
                // department's sub-departments, because every stored pair carries its MasterID.
                // The permit rows go first, then the sub-departments, then the department, all in
                // one batch.
                string sql = "delete from tbl_Exec_Permit where [MasterID] = @MasterID; ";
                sql += "delete from tbl_Exec_Hier_Permit where [MasterID] = @MasterID; ";
                sql += "delete from tbl_Exec_Dept_Sub where [MasterID] = @MasterID; ";
                sql += "delete from tbl_Exec_Dept_Master where [MasterID] = @MasterID";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@MasterID", MasterID);
                    command.ExecuteNonQuery();
                }
                oRet.Result = true;
                oRet.MSG_USER = "Department deleted successfully ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to delete department ";
                oLogMsg.logMsg("DEL_EXECH_MASTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // All departments, or the one MasterID names.
        public List<EXEC_DEPT_MASTER> GET_EXECH_MASTER(string Key, int MasterID)
        {
            List<EXEC_DEPT_MASTER> lstRet = new List<EXEC_DEPT_MASTER>();
            try
            {
                string sql = "select [MasterID], [Name], [Status], [CreatedBy] from tbl_Exec_Dept_Master";
                // A MasterID of zero or less returns every department in id order. @MasterID is
                // added either way.
                if (MasterID > 0) sql += " where [MasterID] = @MasterID";
                sql += " order by [MasterID]";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@MasterID", MasterID);
                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        while (oReader.Read())
                        {
                            EXEC_DEPT_MASTER oMaster = new EXEC_DEPT_MASTER();
                            oMaster.Key = "";
                            oMaster.MasterID = Convert.ToInt32(oReader.GetValue(0));
                            oMaster.Name = Convert.ToString(oReader.GetValue(1));
                            oMaster.Status = (ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(2));
                            oMaster.CreatedBy = oReader.IsDBNull(3) ? 0 : Convert.ToInt32(oReader.GetValue(3));
                            lstRet.Add(oMaster);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_EXECH_MASTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        public Ret_BOOL ADD_EXEC_SUB_MASTER(EXEC_DEPT_MASTER_SUB oExecSub)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oExecSub == null) return oRet;
                string name = oExecSub.Name == null ? "" : oExecSub.Name.Trim();
                if (name.Length == 0)
                {
                    oRet.MSG_USER = "Sub-department name is required ";
                    return oRet;
                }
                lock (oAddLock)
                {
                    // The parent department must exist. This check runs under the same lock as the
                    // insert.
                    if (Count("select count(*) from tbl_Exec_Dept_Master where [MasterID] = @MasterID", "@MasterID", oExecSub.MasterID) == 0)
                    {
                        oRet.MSG_USER = "Department not found ";
                        return oRet;
                    }
                    int dup = 0;
                    // Duplicates are checked only within the same department and ignore case, so
                    // the same name may exist under another department.
                    string check = "select count(*) from tbl_Exec_Dept_Sub where [MasterID] = @MasterID and lower([Name]) = lower(@Name)";
                    using (SqlCommand command = new SqlCommand(check, Conn()))
                    {
                        command.Parameters.Add("@MasterID", oExecSub.MasterID);
                        command.Parameters.Add("@Name", name);
                        dup = Convert.ToInt32(command.ExecuteScalar());
                    }
                    if (dup > 0)
                    {
                        oRet.MSG_USER = "Sub-department already exists ";
                        return oRet;
                    }
                    string sql = "insert into tbl_Exec_Dept_Sub ([MasterID], [Name], [Permit], [CreatedBy], [CreatedOn]) values (@MasterID, @Name, @Permit, @CreatedBy, @CreatedOn)";
                    using (SqlCommand command = new SqlCommand(sql, Conn()))
                    {
                        command.Parameters.Add("@MasterID", oExecSub.MasterID);
                        command.Parameters.Add("@Name", name);
                        // Any permit other than DISABLED is stored as ENABLED.
                        command.Parameters.Add("@Permit", StatusOrEnabled(oExecSub.Permit));
                        command.Parameters.Add("@CreatedBy", oExecSub.CreatedBy);
                        command.Parameters.Add("@CreatedOn", DateTime.UtcNow);
                        command.ExecuteNonQuery();
                    }
                }
                oRet.Result = true;
                oRet.MSG_USER = "Sub-department added successfully ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to add sub-department ";
                oLogMsg.logMsg("ADD_EXEC_SUB_MASTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Grants or withholds a sub-department; executives' permits on a withheld one are not in force.
        public Ret_BOOL UPDATE_EXECH_SUB_PERMIT(EXEC_SUB_PERMIT oExecStat)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                if (oExecStat == null) return oRet;
                string sql = "update tbl_Exec_Dept_Sub set [Permit] = @Permit where [SubMasterID] = @SubMasterID";
                // A MasterID above 0 also requires the sub-department to belong to that
                // department; 0 matches on SubMasterID alone.
                if (oExecStat.MasterID > 0) sql += " and [MasterID] = @MasterID";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@Permit", StatusOrEnabled(oExecStat.Permit));
                    command.Parameters.Add("@SubMasterID", oExecStat.SubMasterID);
                    command.Parameters.Add("@MasterID", oExecStat.MasterID);
                    // Result is false when nothing matched.
                    oRet.Result = command.ExecuteNonQuery() > 0;
                }
                oRet.MSG_USER = oRet.Result ? "Sub-department permit updated successfully " : "Sub-department not found ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to update sub-department permit ";
                oLogMsg.logMsg("UPDATE_EXECH_SUB_PERMIT(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // Deletes a sub-department of a department and every permit that names it.
        public Ret_BOOL DEL_EXECH_SUB_MASTER(string Key, int MasterID, int SubMasterID)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                int found = 0;
                // Both ids must match before anything is deleted. The deletes below then key on
                // SubMasterID only.
                string check = "select count(*) from tbl_Exec_Dept_Sub where [SubMasterID] = @SubMasterID and [MasterID] = @MasterID";
                using (SqlCommand command = new SqlCommand(check, Conn()))
                {
                    command.Parameters.Add("@SubMasterID", SubMasterID);
                    command.Parameters.Add("@MasterID", MasterID);
                    found = Convert.ToInt32(command.ExecuteScalar());
                }
                if (found == 0)
                {
                    oRet.MSG_USER = "Sub-department not found ";
                    return oRet;
                }
                // The permit rows naming this sub-department are removed before the sub-department
                // row. Department-wide pairs (MasterID, 0) stay in place.
                string sql = "delete from tbl_Exec_Permit where [SubMasterID] = @SubMasterID; ";
                sql += "delete from tbl_Exec_Hier_Permit where [SubMasterID] = @SubMasterID; ";
                sql += "delete from tbl_Exec_Dept_Sub where [SubMasterID] = @SubMasterID";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@SubMasterID", SubMasterID);
                    command.ExecuteNonQuery();
                }
                oRet.Result = true;
                oRet.MSG_USER = "Sub-department deleted successfully ";
            }
            catch (Exception ex)
            {
                oRet.MSG_USER = "Failed to delete sub-department ";
                oLogMsg.logMsg("DEL_EXECH_SUB_MASTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return oRet;
        }

        // The sub-departments, narrowed to one department and/or one sub-department when their ids are given.
        public List<EXEC_DEPT_MASTER_SUB> GET_EXECH_SUB_MASTER(string Key, int MasterID, int SubMasterID)
        {
            List<EXEC_DEPT_MASTER_SUB> lstRet = new List<EXEC_DEPT_MASTER_SUB>();
            try
            {
                // "where 1 = 1" lets each optional filter be appended with "and". With both ids at
                // 0, every sub-department of every department is returned.
                string sql = "select [SubMasterID], [MasterID], [Name], [Permit], [CreatedBy] from tbl_Exec_Dept_Sub where 1 = 1";
                if (MasterID > 0) sql += " and [MasterID] = @MasterID";
                if (SubMasterID > 0) sql += " and [SubMasterID] = @SubMasterID";
                sql += " order by [MasterID], [SubMasterID]";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@MasterID", MasterID);
                    command.Parameters.Add("@SubMasterID", SubMasterID);
                    using (SqlDataReader oReader = command.ExecuteReader())
                    {
                        while (oReader.Read())
                        {
                            EXEC_DEPT_MASTER_SUB oSub = new EXEC_DEPT_MASTER_SUB();
                            oSub.Key = "";
                            oSub.SubMasterID = Convert.ToInt32(oReader.GetValue(0));
                            oSub.MasterID = Convert.ToInt32(oReader.GetValue(1));
                            oSub.Name = Convert.ToString(oReader.GetValue(2));
                            oSub.Permit = (ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(3));
                            oSub.CreatedBy = oReader.IsDBNull(4) ? 0 : Convert.ToInt32(oReader.GetValue(4));
                            lstRet.Add(oSub);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_EXECH_SUB_MASTER(): " + ex.Message, LogItemSeverity.ERROR);
            }
            return lstRet;
        }

        #endregion

        #region ******* HELPERS *******

        /// <summary>
        /// Holds one tbl_Executives row as ReadExecRow reads it. PasswordHash is null when the
        /// column is NULL. ToInfo does not copy the hash, so it stays inside this class.
        /// </summary>
        private class ExecRow
        {
            public int ExecID;
            public int CreatedBy;
            public string Name;
            public string Email;
            public string Country;
            public string Phone;
            public EXEC_ROLE_TYPE oRole;
            public ENABLE_DISABLE Status;
            public string Reserve1;
            public string Reserve2;
            public string Reserve3;
            public string PasswordHash;
            public DateTime CreatedOn;
        }

        /// <summary>
        /// The column order must match the indexes 0 to 12 that ReadExecRow reads, and every query
        /// that feeds ReadExecRow selects this list.
        /// </summary>
        private const string ExecColumns = "[ExecID], [CreatedBy], [Name], [Email], [Country], [Phone], [Role], [Status], [Reserve1], [Reserve2], [Reserve3], [Password], [CreatedOn]";

        /// <summary>
        /// Each reader in this class is read to the end or closed before the next command runs on
        /// this connection. One SqlConnection allows only one open reader unless multiple active
        /// result sets are enabled.
        /// </summary>
        private SqlConnection Conn()
        {
            if (oConnection.State != ConnectionState.Open) oConnection.Open();
            return oConnection;
        }

        // Adds the executive with its permits and returns its id; 0 and the reason when refused.
        private int AddExecutive(EXECUTIVE_INFO oExec, out string msg)
        {
            msg = "";
            if (oExec == null)
            {
                msg = "No executive given ";
                return 0;
            }
            // The trimmed email is the login. It is used for the duplicate check, the insert and
            // the log.
            string email = oExec.Email == null ? "" : oExec.Email.Trim();
            if (email.Length == 0)
            {
                msg = "Email (login) is required ";
                return 0;
            }
            if (!Enum.IsDefined(typeof(EXEC_ROLE_TYPE), oExec.oRole))
            {
                msg = "Invalid role ";
                return 0;
            }
            // A CreatedBy of 0 means the executive has no creator. A positive id must exist,
            // although GetExecRow does not look at status, so a disabled creator passes.
            if (oExec.CreatedBy > 0 && GetExecRow(oExec.CreatedBy) == null)
            {
                msg = "Creator not found ";
                return 0;
            }
            List<int[]> lstPairs;
            // Validation runs before the lock, so a bad permit list is refused without touching
            // tbl_Executives.
            if (!ValidatePermits(oExec.lstPermit, out lstPairs, out msg))
                return 0;

            int execId = 0;
            lock (oAddLock)
            {
                // The login must be unique ignoring case: two emails that differ only in case
                // collide.
                if (Count("select count(*) from tbl_Executives where lower([Email]) = lower(@Email)", "@Email", email) > 0)
                {
                    msg = "Login " + email + " is already taken ";
                    return 0;
                }
                string sql = "insert into tbl_Executives ([CreatedBy], [Name], [Email], [Country], [Phone], [Role], [Status], [Reserve1], [Reserve2], [Reserve3], [Password], [CreatedOn], [UpdatedOn])";
                // UpdatedOn takes the same @CreatedOn value. select @@IDENTITY returns the new
                // ExecID.
                sql += " values (@CreatedBy, @Name, @Email, @Country, @Phone, @Role, @Status, @Reserve1, @Reserve2, @Reserve3, @Password, @CreatedOn, @CreatedOn); select @@IDENTITY";
                using (SqlCommand command = new SqlCommand(sql, Conn()))
                {
                    command.Parameters.Add("@CreatedBy", oExec.CreatedBy);
                    command.Parameters.Add("@Name", oExec.Name ?? "");
                    command.Parameters.Add("@Email", email);
                    command.Parameters.Add("@Country", oExec.Country ?? "");
                    command.Parameters.Add("@Phone", oExec.Phone ?? "");
                    command.Parameters.Add("@Role", oExec.oRole);
                    command.Parameters.Add("@Status", StatusOrEnabled(oExec.Status));
                    command.Parameters.Add("@Reserve1", oExec.Reserve1 ?? "");
                    command.Parameters.Add("@Reserve2", oExec.Reserve2 ?? "");
                    command.Parameters.Add("@Reserve3", oExec.Reserve3 ?? "");
                    // A blank password is stored as NULL. VerifyPassword refuses an empty stored
                    // hash, so that executive cannot log in until an admin or its creator sets a
                    // password through CHANGE_EXEC_PWD.
                    command.Parameters.Add("@Password", string.IsNullOrEmpty(oExec.Password) ? (object)DBNull.Value : HashPassword(oExec.Password));
                    command.Parameters.Add("@CreatedOn", DateTime.UtcNow);
                    execId = Convert.ToInt32(command.ExecuteScalar());
                }
            }
            // Permits are written after the lock is released, as a separate command. Only the
            // pairs from oExec.lstPermit are stored; the role's tbl_Exec_Hier_Permit rows are not
            // read here.
            if (execId > 0 && lstPairs.Count > 0)
                ReplacePermits("tbl_Exec_Permit", "ExecID", execId, lstPairs);
            msg = "Executive added successfully ";
            oLogMsg.logMsg("AddExecutive(): #" + execId.ToString() + " " + email + " as " + oExec.oRole.ToString(), LogItemSeverity.INFO);
            return execId;
        }

        private ExecRow Authenticate(LOGIN_INFO oLogin)
        {
            // A missing login or password returns null with no query and no log entry.
            if (oLogin == null || string.IsNullOrEmpty(oLogin.Login) || string.IsNullOrEmpty(oLogin.Password)) return null;
            ExecRow oRow = null;
            // The login is trimmed and compared with Email ignoring case, and only the first
            // matching row is read.
            string sql = "select " + ExecColumns + " from tbl_Executives where lower([Email]) = lower(@Login)";
            using (SqlCommand command = new SqlCommand(sql, Conn()))
            {
                command.Parameters.Add("@Login", oLogin.Login.Trim());
                using (SqlDataReader oReader = command.ExecuteReader())
                {
                    if (oReader.Read())
                        oRow = ReadExecRow(oReader);
                }
            }
            // All three refusals give the same null and the same warning, so callers cannot tell
            // an unknown login from a disabled executive or a wrong password.
            if (oRow == null || oRow.Status == ENABLE_DISABLE.DISABLED || !VerifyPassword(oLogin.Password, oRow.PasswordHash))
            {
                oLogMsg.logMsg("Authenticate(): login refused for " + oLogin.Login, LogItemSeverity.Warning);
                return null;
            }
            return oRow;
        }

        private ExecRow GetExecRow(int execId)
        {
            // Ids of zero or less return null with no query. Status is not checked here, so
            // callers that need an enabled executive check it themselves, as VALIDATE_EXEC_EXIST
            // and CanManage do.
            if (execId <= 0) return null;
            string sql = "select " + ExecColumns + " from tbl_Executives where [ExecID] = @ExecID";
            using (SqlCommand command = new SqlCommand(sql, Conn()))
            {
                command.Parameters.Add("@ExecID", execId);
                using (SqlDataReader oReader = command.ExecuteReader())
                {
                    if (oReader.Read())
                        return ReadExecRow(oReader);
                }
            }
            return null;
        }

        private static ExecRow ReadExecRow(SqlDataReader oReader)
        {
            ExecRow oRow = new ExecRow();
            // ExecID, Role and Status are converted without a NULL check, so a NULL in any of them
            // throws. The other columns fall back to "", 0, null or dtEpoch.
            oRow.ExecID = Convert.ToInt32(oReader.GetValue(0));
            oRow.CreatedBy = oReader.IsDBNull(1) ? 0 : Convert.ToInt32(oReader.GetValue(1));
            oRow.Name = oReader.IsDBNull(2) ? "" : Convert.ToString(oReader.GetValue(2));
            oRow.Email = oReader.IsDBNull(3) ? "" : Convert.ToString(oReader.GetValue(3));
            oRow.Country = oReader.IsDBNull(4) ? "" : Convert.ToString(oReader.GetValue(4));
            oRow.Phone = oReader.IsDBNull(5) ? "" : Convert.ToString(oReader.GetValue(5));
            oRow.oRole = (EXEC_ROLE_TYPE)Convert.ToInt32(oReader.GetValue(6));
            oRow.Status = (ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(7));
            oRow.Reserve1 = oReader.IsDBNull(8) ? "" : Convert.ToString(oReader.GetValue(8));
            oRow.Reserve2 = oReader.IsDBNull(9) ? "" : Convert.ToString(oReader.GetValue(9));
            oRow.Reserve3 = oReader.IsDBNull(10) ? "" : Convert.ToString(oReader.GetValue(10));
            oRow.PasswordHash = oReader.IsDBNull(11) ? null : Convert.ToString(oReader.GetValue(11));
            oRow.CreatedOn = oReader.IsDBNull(12) ? dtEpoch : Convert.ToDateTime(oReader.GetValue(12));
            return oRow;
        }

        private static EXECUTIVE_INFO_RO ToInfo(ExecRow oRow, List<EXEC_PERMIT_RO> lstPermit)
        {
            EXECUTIVE_INFO_RO oInfo = new EXECUTIVE_INFO_RO();
            oInfo.ExecID = oRow.ExecID;
            oInfo.CreatedBy = oRow.CreatedBy;
            oInfo.Name = oRow.Name;
            oInfo.Email = oRow.Email;
            oInfo.Country = oRow.Country;
            oInfo.Phone = oRow.Phone;
            oInfo.oRole = oRow.oRole;
            oInfo.Status = oRow.Status;
            oInfo.Reserve1 = oRow.Reserve1;
            oInfo.Reserve2 = oRow.Reserve2;
            oInfo.Reserve3 = oRow.Reserve3;
            oInfo.oCreated = new TIMESTAMP_INFO();
            // Tm_Str formats CreatedOn as stored. Tm_Secs counts whole seconds from dtEpoch: a
            // CreatedOn one day after dtEpoch gives 86400, and a NULL CreatedOn gives 0.
            oInfo.oCreated.Tm_Str = oRow.CreatedOn.ToString("yyyy-MM-dd HH:mm:ss");
            oInfo.oCreated.Tm_Secs = (long)(oRow.CreatedOn - dtEpoch).TotalSeconds;
            oInfo.lstPermit = lstPermit;
            return oInfo;
        }

        // The actor may manage the target when it is an enabled admin or the target's creator.
        private bool CanManage(int actorId, ExecRow oTarget)
        {
            // Only a direct creator qualifies; the creator of the creator does not. The actor
            // counts as manager of its own row only when that row's CreatedBy is itself, which is
            // why the self-service callers compare actor and target first.
            if (actorId <= 0) return false;
            ExecRow oActor = GetExecRow(actorId);
            if (oActor == null || oActor.Status == ENABLE_DISABLE.DISABLED) return false;
            return oActor.oRole == EXEC_ROLE_TYPE.ADMIN || oTarget.CreatedBy == actorId;
        }

        // The permits in force (department enabled, sub-department permitted) per executive; ExecID 0 for all executives.
        private Dictionary<int, List<EXEC_PERMIT_RO>> GetEffectivePermits(int execId)
        {
            Dictionary<int, List<EXEC_PERMIT_RO>> htRet = new Dictionary<int, List<EXEC_PERMIT_RO>>();
            string sql = "select p.[ExecID], p.[MasterID], p.[SubMasterID] from tbl_Exec_Permit p";
            sql += " inner join tbl_Exec_Dept_Master m on m.[MasterID] = p.[MasterID]";
            sql += " where m.[Status] <> @Disabled";
            // A SubMasterID of 0 is a department-wide permit and needs only an enabled department.
            // A nonzero one also needs its sub-department row to exist with Permit not DISABLED,
            // so rows left pointing at a deleted sub-department drop out.
            sql += " and (p.[SubMasterID] = 0 or exists (select 1 from tbl_Exec_Dept_Sub s where s.[SubMasterID] = p.[SubMasterID] and s.[Permit] <> @Disabled))";
            if (execId > 0) sql += " and p.[ExecID] = @ExecID";
            // The sort makes each executive's list come out in department and then sub-department
            // order.
            sql += " order by p.[ExecID], p.[MasterID], p.[SubMasterID]";
            using (SqlCommand command = new SqlCommand(sql, Conn()))
            {
                command.Parameters.Add("@Disabled", ENABLE_DISABLE.DISABLED);
                // @ExecID is added even when execId is 0 and the filter is absent.
                command.Parameters.Add("@ExecID", execId);
                using (SqlDataReader oReader = command.ExecuteReader())
                {
                    while (oReader.Read())
                    {
                        int id = Convert.ToInt32(oReader.GetValue(0));
                        List<EXEC_PERMIT_RO> lstPermit;
                        if (!htRet.TryGetValue(id, out lstPermit))
                        {
                            lstPermit = new List<EXEC_PERMIT_RO>();
                            htRet.Add(id, lstPermit);
                        }
                        AddPermit(lstPermit, Convert.ToInt32(oReader.GetValue(1)), Convert.ToInt32(oReader.GetValue(2)));
                    }
                }
            }
            return htRet;
        }

        /// <summary>
        /// Rows (3,0), (3,7) and (4,9) become [3: {7}] and [4: {9}]. Department 3 gets one entry
        /// whichever of its rows comes first, and a 0 row adds no sub-department.
        /// </summary>
        private static void AddPermit(List<EXEC_PERMIT_RO> lstPermit, int masterId, int subMasterId)
        {
            EXEC_PERMIT_RO oPermit = lstPermit.Find(p => p.MasterID == masterId);
            if (oPermit == null)
            {
                oPermit = new EXEC_PERMIT_RO();
                oPermit.MasterID = masterId;
                oPermit.SubMasters = new List<EXEC_SUB_MASTER_RO>();
                lstPermit.Add(oPermit);
            }
            if (subMasterId > 0)
            {
                EXEC_SUB_MASTER_RO oSub = new EXEC_SUB_MASTER_RO();
                oSub.SubMasterID = subMasterId;
                oPermit.SubMasters.Add(oSub);
            }
        }

        // Checks every department and sub-department named exists (a sub-department under its department)
        // and flattens the list into distinct (MasterID, SubMasterID) pairs; a department without subs is (MasterID, 0).
        private bool ValidatePermits(List<EXEC_PERMITs> lstPermit, out List<int[]> lstPairs, out string msg)
        {
            lstPairs = new List<int[]>();
            msg = "";
            // A null or empty list is valid and yields no pairs. Callers then clear the owner's
            // permits.
            if (lstPermit == null || lstPermit.Count == 0) return true;

            HashSet<int> hsMasters = new HashSet<int>();
            Dictionary<int, int> htSubMaster = new Dictionary<int, int>();
            // All department and sub-department ids are loaded once, so each entry is checked in
            // memory instead of with a query per entry.
            using (SqlCommand command = new SqlCommand("select [MasterID] from tbl_Exec_Dept_Master", Conn()))
            {
                using (SqlDataReader oReader = command.ExecuteReader())
                {
                    while (oReader.Read())
                        hsMasters.Add(Convert.ToInt32(oReader.GetValue(0)));
                }
            }
            using (SqlCommand command = new SqlCommand("select [SubMasterID], [MasterID] from tbl_Exec_Dept_Sub", Conn()))
            {
                using (SqlDataReader oReader = command.ExecuteReader())
                {
                    while (oReader.Read())
                        htSubMaster[Convert.ToInt32(oReader.GetValue(0))] = Convert.ToInt32(oReader.GetValue(1));
                }
            }

            HashSet<string> hsSeen = new HashSet<string>();
            foreach (EXEC_PERMITs oPermit in lstPermit)
            {
                // Null entries are skipped rather than refused.
                if (oPermit == null) continue;
                if (!hsMasters.Contains(oPermit.MasterID))
                {
                    msg = "Department #" + oPermit.MasterID.ToString() + " not found ";
                    return false;
                }
                List<int> lstSubs = new List<int>();
                if (oPermit.SubMasters != null) lstSubs.AddRange(oPermit.SubMasters);
                // A department with no sub-departments listed becomes the single pair (MasterID,
                // 0).
                if (lstSubs.Count == 0) lstSubs.Add(0);
                foreach (int subId in lstSubs)
                {
                    int masterOfSub;
                    // The sub-department must exist and belong to this department, so sub 7 of
                    // department 4 listed under department 3 is refused. The first failure refuses
                    // the whole list, and the callers then write nothing.
                    if (subId != 0 && (!htSubMaster.TryGetValue(subId, out masterOfSub) || masterOfSub != oPermit.MasterID))
                    {
                        msg = "Sub-department #" + subId.ToString() + " not found in department #" + oPermit.MasterID.ToString() + " ";
                        return false;
                    }
                    // Input {3: [7, 7]} and {3: []} gives the pairs (3,7) and (3,0); the repeated
                    // 7 is dropped. A department can therefore hold both a department-wide pair
                    // and sub-department pairs.
                    if (hsSeen.Add(oPermit.MasterID.ToString() + ":" + subId.ToString()))
                        lstPairs.Add(new int[] { oPermit.MasterID, subId });
                }
            }
            return true;
        }

        // Deletes the owner's permit rows and inserts the pairs, in one command.
        private void ReplacePermits(string table, string ownerColumn, int ownerId, List<int[]> lstPairs)
        {
            StringBuilder sql = new StringBuilder();
            // table and ownerColumn go into the SQL text exactly as given; the callers here pass
            // fixed literals, and all values are parameters.
            sql.Append("delete from " + table + " where [" + ownerColumn + "] = @Owner");
            if (lstPairs.Count > 0)
            {
                // Two pairs build "values (@Owner, @M0, @S0), (@Owner, @M1, @S1)". An empty list
                // leaves only the delete, which clears the owner's rows.
                sql.Append("; insert into " + table + " ([" + ownerColumn + "], [MasterID], [SubMasterID]) values ");
                for (int i = 0; i < lstPairs.Count; i++)
                {
                    if (i > 0) sql.Append(", ");
                    sql.Append("(@Owner, @M" + i.ToString() + ", @S" + i.ToString() + ")");
                }
            }
            using (SqlCommand command = new SqlCommand(sql.ToString(), Conn()))
            {
                command.Parameters.Add("@Owner", ownerId);
                for (int i = 0; i < lstPairs.Count; i++)
                {
                    command.Parameters.Add("@M" + i.ToString(), lstPairs[i][0]);
                    command.Parameters.Add("@S" + i.ToString(), lstPairs[i][1]);
                }
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the scalar query's first column of its first row as an int.
        /// </summary>
        private int Count(string sql, string paramName, object value)
        {
            using (SqlCommand command = new SqlCommand(sql, Conn()))
            {
                command.Parameters.Add(paramName, value);
                return Convert.ToInt32(command.ExecuteScalar());
            }
        }

        private static ENABLE_DISABLE StatusOrEnabled(ENABLE_DISABLE oStatus)
        {
            // Every status other than DISABLED, including numbers with no named member, becomes
            // ENABLED.
            return oStatus == ENABLE_DISABLE.DISABLED ? ENABLE_DISABLE.DISABLED : ENABLE_DISABLE.ENABLED;
        }

        // "PBKDF2$iterations$salt$hash", salt and hash in base64, PBKDF2 with SHA-256.
        private static string HashPassword(string password)
        {
            // A fresh 16-byte random salt is made on each call, so the same password hashes
            // differently every time. The derived key is 32 bytes.
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
            return "PBKDF2$" + Pbkdf2Iterations.ToString() + "$" + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        private static bool VerifyPassword(string password, string stored)
        {
            // An empty password or an empty stored hash gives false, so an executive with a NULL
            // hash never verifies.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(stored)) return false;
            string[] parts = stored.Split('$');
            // A stored value that is not in the four-part PBKDF2 form is refused rather than
            // compared.
            if (parts.Length != 4 || parts[0] != "PBKDF2") return false;
            int iterations;
            if (!int.TryParse(parts[1], out iterations) || iterations <= 0) return false;
            // Malformed base64 throws FormatException, which goes up to the caller's catch.
            byte[] salt = Convert.FromBase64String(parts[2]);
            byte[] expected = Convert.FromBase64String(parts[3]);
            // The iteration count and key length come from the stored string, so hashes made with
            // another count still verify.
            byte[] actual = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
            // FixedTimeEquals does not stop at the first differing byte, and arrays of different
            // lengths compare false.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }

        #endregion
    }
}
