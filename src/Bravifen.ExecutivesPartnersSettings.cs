/*
 * Exposes executive, partner, login and CRM-settings operations over a shared SQL connection and
 * an executive library object. Most methods first reopen oConnection through InitializeDB when it
 * is not open. When oAuthenticate is ENABLED they validate the caller's session key and return the
 * default result on mismatch, and then either delegate to oExecutiveLib or run parameterised SQL
 * themselves. ADD_PARTNER, GET_PARTNERS and DEL_PARTNER skip the reconnect, so they depend on an
 * earlier call having opened the connection. Partner methods resolve package ids through the
 * ht_User_Pkg lookup, and ADD_PARTNER also fills the ht_PartnerInfo and ht_PartnerCode_Info
 * caches. Every method catches exceptions, logs them and returns whatever result object it had
 * built so far.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

using STRUCT_MASTER;

namespace Bravifen
{
    public partial class Bravifen
    {
    /// <summary>
    /// Creates an executive through oExecutiveLib, but only after the caller's session login
    /// matches oExec.CreatedBy. On a null argument or a failed session check it returns a fresh
    /// Ret_BOOL, whose Result is false after the session check.
    /// </summary>
    public StructNxLib.Ret_BOOL ADD_EXECUTVE(StructNxLib.EXECUTIVE_INFO oExec)
    {
      StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();
      try
      {
        // A null argument returns before Result is assigned, so the caller gets the Ret_BOOL
        // defaults rather than an explicit false.
        if (oExec == null) return oRet;

        // Reopens the shared connection first, because the library call below may use it.
        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();
        oRet.Result = false;

        // The session check runs only when authentication is switched on; with it off, any
        // CreatedBy value is accepted.
        if(oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oExec.Key);
          // The session login must equal the id the caller claims as creator. For example, a
          // session for login 12 sending CreatedBy 15 is rejected and logged.
          if(oExec.CreatedBy != oSess.Login)
          {
            oLogMsg.logMsg("ADD_EXECUTVE: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        // The library's Ret_BOOL replaces the local one entirely, so its Result and messages reach
        // the caller unchanged.
        oRet =  oExecutiveLib.ADD_EXECUTVE(oExec);

      }
      catch(Exception ex)
      {
        oLogMsg.logMsg("ADD_EXECUTVE " + ex.Message.ToString(),StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Adds an executive permission record, using the same creator-versus-session check as
    /// ADD_EXECUTVE before delegating to oExecutiveLib.
    /// </summary>
    public StructNxLib.Ret_BOOL ADD_EXEC_PERMIT(StructNxLib.EXEC_USER_PR oPermit)
    {
      StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();
      try
      {
        if (oPermit == null) return oRet;

        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();
        oRet.Result = false;

        if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oPermit.Key);
          // Logs both the claimed creator and the session login at INFORM level before comparing
          // them, so a rejected call leaves both values in the log.
          oLogMsg.logMsg("ADD_EXEC_PERMIT [" + oPermit.CreatedBy.ToString()+ "," + oSess.Login.ToString(), StructNxLib.LogItemSeverity.INFORM);
          if (oPermit.CreatedBy != oSess.Login)
          {
            oLogMsg.logMsg("ADD_EXEC_PERMIT: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        oRet = oExecutiveLib.ADD_EXEC_PERMIT(oPermit);

      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("ADD_EXECUTVE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Returns executives for a login, optionally narrowed by team supervisor. The ids travel as
    /// strings in TRX_IN_PARAM: Reserve1 holds the login, Reserve2 the requester and Reserve3 the
    /// supervisor.
    /// </summary>
    public List<StructNxLib.EXECUTIVE_INFO_RO> GET_EXECUTIVE(StructCRMLib.TRX_IN_PARAM oParam)
    {
      List<StructNxLib.EXECUTIVE_INFO_RO> oRet = new List<StructNxLib.EXECUTIVE_INFO_RO>();
      try
      {
        if (oParam == null) return oRet;

        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();

        // Convert.ToInt32 turns a null string into 0 but throws on non-numeric text. That
        // exception is caught below and the empty list is returned.
        int req_Loginid = Convert.ToInt32(oParam.Reserve1);
        int req_createby = Convert.ToInt32(oParam.Reserve2);

        // Reserve3 is optional; null or empty leaves the supervisor filter at 0, while "7" becomes
        // 7.
        int reqTeamSupervisorid = 0;
        if (oParam.Reserve3 != null)
        {
          if (oParam.Reserve3.Length > 0)
            reqTeamSupervisorid = Convert.ToInt32(oParam.Reserve3);
        }

        if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
          oLogMsg.logMsg("ADD_EXEC_PERMIT [" + req_createby.ToString() + "," + oSess.Login.ToString(), StructNxLib.LogItemSeverity.INFORM);
          // Reserve2 acts as the caller's claimed identity and must match the session login.
          if (req_createby != oSess.Login)
          {
            oLogMsg.logMsg("ADD_EXEC_PERMIT: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        // Only the login and supervisor ids reach the library; Reserve2 serves solely for the
        // session check above.
        oRet = oExecutiveLib.GET_EXECUTIVE_v2(req_Loginid, reqTeamSupervisorid);

      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("GET_EXECUTIVE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Inserts a partner row, then creates a PARTNER-role executive from the default role hierarchy
    /// and links it back to the row. Finally it caches the partner by executive id and by partner
    /// code. Authorisation only requires the session login to be an existing executive, not a
    /// matching creator.
    /// </summary>
    public StructNxLib.Ret_BOOL ADD_PARTNER(StructCRMLib.TRX_PARTNER_ADD oAdd)
    {
      StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();
      oRet.Result = false;
      try
      {        
        // This check differs from the creator-match check: any valid executive may add partners.
        if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oAdd.Key);
          if (!oExecutiveLib.VALIDATE_EXEC_EXIST(oSess.Login))
          {
            oLogMsg.logMsg("ADD_PARTNER: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        string sql;
        // The batch inserts the row and then selects @@IDENTITY, so ExecuteScalar returns the new
        // PartnerID.
        sql = "Insert into tbl_EC_Partners ([Name], [Email], [Phone], [Group_Assigned], [CommType], [ExecID], [CommValue], [CreatedOn], PartnerCode ) values (@Name, @Email, @Phone, @Group, ";
        sql += " @CommType, @ExecId, @ComV, @CreatedOn, @PartnerCode); SELECT @@IDENTITY as CommID";

        string partner = "";
        int ret_id = 0;
        List<StructCRMLib.TRX_PARTNER_INFO> lstPartner = new List<StructCRMLib.TRX_PARTNER_INFO>();

        // Each selected package id is appended to the stored comma list. Only ids known to
        // ht_User_Pkg are added to the returned lstGrp, with their package name.
        if (oAdd.oPartner.lstGrp != null)
        {
          for (int i = 0; i < oAdd.oPartner.lstGrp.Count; i++)
          {

            string pkgid = oAdd.oPartner.lstGrp[i];
            // A non-numeric package id throws here, before any row is written.
            int id = Convert.ToInt32(pkgid);
            if (ht_User_Pkg.Contains(id))
            {
              StructCRMLib.TRX_ACCOUNT_PKG_GET oPK = (StructCRMLib.TRX_ACCOUNT_PKG_GET)ht_User_Pkg[id];
              StructCRMLib.TRX_PARTNER_INFO oInf = new StructCRMLib.TRX_PARTNER_INFO();
              oInf.PkgID = id;
              oInf.Pkg = oPK.oPkg.Pkg;
              lstPartner.Add(oInf);
            }
            // Every id is stored, known or not, with a trailing comma. For example, ids "3" and
            // "7" are stored as "3,7,", which GET_PARTNERS splits back while skipping the empty
            // tail.
            partner = partner + pkgid + ",";
          }
        }
        // A short alphanumeric code becomes PartnerCode and later keys ht_PartnerCode_Info.
        string refcode = oGenerateRef.GET_REF_ALPHA_NUMERIC_SHORT();
        System.DateTime dtTime = System.DateTime.Now.ToUniversalTime();
      
        using (SqlCommand command = new SqlCommand(sql, oConnection))
        {
          command.Parameters.Add("@Name", oAdd.oPartner.Name);
          command.Parameters.Add("@Email", oAdd.oPartner.Email);
          command.Parameters.Add("@Phone", oAdd.oPartner.Phone);
          command.Parameters.Add("@Group", partner);
          command.Parameters.Add("@CommType", oAdd.oPartner.CommType);
          // ExecID is written as 0 here and set to the real executive id by the update further
          // down.
          command.Parameters.Add("@ExecId", ret_id);
          command.Parameters.Add("@ComV", oAdd.oPartner.CommVal);
          command.Parameters.Add("@CreatedOn", dtTime);
          command.Parameters.Add("@PartnerCode", refcode);

          // ExecuteScalar returns the identity as a numeric object, which is converted to int for
          // PartnerId.
          object oIdObj = command.ExecuteScalar();
          // Result becomes true as soon as the row exists. A later exception in the executive step
          // is only logged, and the call still reports success.
          oRet.Result = true;
          oRet.MSG_USER = "Partner added sucessfully ";

          StructCRMLib.TRX_PARTNER_GET oGet = new StructCRMLib.TRX_PARTNER_GET();
          oGet.oPartner = new StructCRMLib.TRX_PARTNER_IN();
          oGet.oPartner.Name = oAdd.oPartner.Name;
          oGet.PartnerId = Convert.ToInt32(oIdObj);

          oGet.oPartner.Email = oAdd.oPartner.Email;
          oGet.oPartner.Phone = oAdd.oPartner.Phone;
          oGet.oPartner.lstGrp = lstPartner;
          oGet.oPartner.CommVal =  oAdd.oPartner.CommVal;
          oGet.oPartner.CommType = oAdd.oPartner.CommType;

          oGet.oCreated = GET_TIMESTAMP(dtTime);

          StructNxLib.EXECUTIVE_INFO oInfo = new StructNxLib.EXECUTIVE_INFO();
          oInfo.lstPermit = new List<StructNxLib.EXEC_PERMITs>();

          // Only the first default PARTNER hierarchy entry is used. With no entry, or one without
          // permits, no executive is created and the row keeps ExecID 0.
          List<StructNxLib.EXECUTIVE_HIER_GET> lstHier = oExecutiveLib.GET_HIER_DEFAULT_ROLES(StructNxLib.EXEC_ROLE_TYPE.PARTNER);
          if (lstHier.Count > 0)
          {
            StructNxLib.EXECUTIVE_HIER_GET oHier = lstHier[0];
            if (oHier.lstPermit != null)
            {
              for (int i = 0; i < oHier.lstPermit.Count; i++)
              {
                StructNxLib.EXEC_PERMIT_RO oPermit = oHier.lstPermit[i];

                StructNxLib.EXEC_PERMITs oPR = new StructNxLib.EXEC_PERMITs();
                oPR.SubMasters = new List<int>();
                oPR.MasterID = oPermit.MasterID;
                // Each permit's SubMasters objects are flattened to their SubMasterID ints, the
                // shape EXECUTIVE_INFO expects.
                for (int j = 0; j < oPermit.SubMasters.Count; j++)
                {
                  oPR.SubMasters.Add(oPermit.SubMasters[j].SubMasterID);                 
                }
                oInfo.lstPermit.Add(oPR);
              }

              oInfo.Name = oAdd.oPartner.Name;
              oInfo.Email = oAdd.oPartner.Email;
              oInfo.Country = "";
              oInfo.Phone = oAdd.oPartner.Phone;
              oInfo.oRole = StructNxLib.EXEC_ROLE_TYPE.PARTNER;
              oInfo.Status = StructNxLib.ENABLE_DISABLE.ENABLED;
              oInfo.Reserve1 = "";
              oInfo.Reserve2 = "";
              oInfo.Reserve3 = "";

              // ADD_EXECUTVE_RET returns the new executive id in Result; a value of 0 or below
              // means no link is made and nothing is cached.
              StructNxLib.Ret_INT iret = oExecutiveLib.ADD_EXECUTVE_RET(oInfo);

              if(iret.Result > 0)
              {
                oLogMsg.logMsg("Partner exuecitve added successfully ", StructNxLib.LogItemSeverity.INFORM);
                // Links the partner row to the executive just created, using the identity read
                // from the insert.
                string sql2 = "Update tbl_EC_Partners set [ExecID] = @ExecID where PartnerID = @PartnerID ";
                using (SqlCommand command2 = new SqlCommand(sql2, oConnection))
                {
                  command2.Parameters.Add("@ExecID", iret.Result);
                  command2.Parameters.Add("@PartnerID", oGet.PartnerId);

                  command2.ExecuteNonQuery();
                  oGet.oPartner.ExecID = iret.Result;

                  // Each key is added only if absent, so an existing cache entry for the same
                  // executive id or code is left in place.
                  if (!ht_PartnerInfo.Contains(oGet.oPartner.ExecID)) ht_PartnerInfo.Add(oGet.oPartner.ExecID, oGet);
                  if (!ht_PartnerCode_Info.Contains(refcode)) ht_PartnerCode_Info.Add(refcode, oGet);
                }
              }

            }
          }
        }
      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("ADD_PARTNER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Reads every partner row into TRX_PARTNER_GET objects and rebuilds each one's package list
    /// from the stored comma string. oParam is not used and no session check is made.
    /// </summary>
    public List<StructCRMLib.TRX_PARTNER_GET> GET_PARTNERS(StructCRMLib.TRX_IN_PARAM oParam)
    {
      List<StructCRMLib.TRX_PARTNER_GET> oRet = new List<StructCRMLib.TRX_PARTNER_GET>();
      try
      {
        string sql;
        // The read uses the NOLOCK hint, so rows from uncommitted inserts or deletes may appear.
        sql = "select [PartnerID], [Name], [Email], [Phone], [Group_Assigned], [CommType], [ExecID], [CommValue], [CreatedOn], PartnerCode from tbl_EC_Partners with (nolock)";

        using (SqlCommand command = new SqlCommand(sql, oConnection))
        {
          using (SqlDataReader oReader = command.ExecuteReader())
          {
            while (oReader.Read())
            {
              // Rows with a null PartnerID are skipped entirely.
              if (!oReader.IsDBNull(0))
              {
                StructCRMLib.TRX_PARTNER_GET oInfo = new StructCRMLib.TRX_PARTNER_GET();

                oInfo.oCreated = new StructNxLib.TIMESTAMP_INFO();
                oInfo.oPartner = new StructCRMLib.TRX_PARTNER_IN();
                oInfo.oPartner.lstGrp = new List<StructCRMLib.TRX_PARTNER_INFO>();
                oInfo.PartnerId = Convert.ToInt32(oReader.GetValue(0));
                oInfo.oPartner.Name = Convert.ToString(oReader.GetValue(1));
                oInfo.oPartner.Email = Convert.ToString(oReader.GetValue(2));
                oInfo.oPartner.Phone = Convert.ToString(oReader.GetValue(3));

                string grp = Convert.ToString(oReader.GetValue(4));
                // The stored list is split on commas and trimmed, and empty pieces are ignored.
                // For example, "3, 7," yields 3 and 7.
                string[] plGroup = grp.Split(',');
                for (int i = 0; i < plGroup.Length; i++)
                {
                  string val = plGroup[i].Trim();
                  if (val.Length > 0)
                  {
                    // A non-numeric piece throws, which ends the whole read; the partners gathered
                    // up to that point are returned.
                    int grpid = Convert.ToInt32(val);
                    // Package ids missing from ht_User_Pkg are dropped from the returned list,
                    // although they remain in the database string.
                    if (ht_User_Pkg.Contains(grpid))
                    {
                      StructCRMLib.TRX_ACCOUNT_PKG_GET oPK = (StructCRMLib.TRX_ACCOUNT_PKG_GET)ht_User_Pkg[grpid];
                      StructCRMLib.TRX_PARTNER_INFO oInfoPartner = new StructCRMLib.TRX_PARTNER_INFO();
                      oInfoPartner.PkgID = grpid;
                      oInfoPartner.Pkg = oPK.oPkg.Pkg;
                      oInfo.oPartner.lstGrp.Add(oInfoPartner);
                    }
                  }
                }

                oInfo.oPartner.CommType = Convert.ToInt32(oReader.GetValue(5));
                oInfo.oPartner.ExecID = Convert.ToInt32(oReader.GetValue(6));
                oInfo.oPartner.CommVal = Convert.ToDouble(oReader.GetValue(7));

                System.DateTime dtTime = Convert.ToDateTime(oReader.GetValue(8));
                oInfo.oCreated = GET_TIMESTAMP(dtTime);

                oInfo.oPartner.Partner_Code = "";
                // PartnerCode may be null in older rows, so it defaults to an empty string instead
                // of failing the conversion.
                if (!oReader.IsDBNull(9))
                  oInfo.oPartner.Partner_Code = Convert.ToString(oReader.GetValue(9));

                oRet.Add(oInfo);
              }
            }
          }
        }

      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("GET_PARTNERS " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Deletes a partner by the id in Reserve1 after the same executive-exists check as
    /// ADD_PARTNER. Result is true only when a matching row existed and the delete ran.
    /// </summary>
    public StructNxLib.Ret_BOOL DEL_PARTNER(StructCRMLib.TRX_IN_PARAM oParam)
    {
      StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();
      oRet.Result = false;
      try
      {
        if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
          if (!oExecutiveLib.VALIDATE_EXEC_EXIST(oSess.Login))
          {
            oLogMsg.logMsg("DEL_PARTNER: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        int idcount = 0;
        // A null Reserve1 becomes id 0; non-numeric text throws and is caught, leaving Result
        // false.
        int req_PartnerID = Convert.ToInt32(oParam.Reserve1);
        string checkStr = "Select count(*) from tbl_EC_Partners where PartnerID = @PartnerID ";
        using (SqlCommand command = new SqlCommand(checkStr, oConnection))
        {
          command.Parameters.Add("@PartnerID", req_PartnerID);

          using (SqlDataReader oReader = command.ExecuteReader())
          {
            if (oReader.Read())
            {
              if (!oReader.IsDBNull(0))
                idcount = Convert.ToInt32(oReader.GetValue(0));
            }
          }
        }
        // The count query first makes sure the id exists, so deleting a missing partner reports
        // false rather than success.
        if (idcount > 0)
        {
          string delstr = "delete from tbl_EC_Partners where PartnerID = @PartnerID ";
          using (SqlCommand command = new SqlCommand(delstr, oConnection))
          {
            command.Parameters.Add("@PartnerID", req_PartnerID);

            command.ExecuteNonQuery();
            oRet.Result = true;
            oRet.MSG_USER = "Partner deleted successfully ";
          }
          
        }
      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("ADD_PARTNER " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Passes the login straight to the library and returns its raw Ret_INT, with no connection
    /// check, session creation or exception handling.
    /// </summary>
    public StructNxLib.Ret_INT LOGIN_EXECUTIVE1(StructNxLib.LOGIN_INFO oLogin)
    {
      return oExecutiveLib.LOGIN_EXECUTIVE(oLogin);
    }

    /// <summary>
    /// Logs an executive in through oExecutiveLib and fills the admin login response. Partners also
    /// get their PartnerCode. On a positive ExecId a new session key is generated, while otherwise
    /// ERR_MSG is set.
    /// </summary>
    public StructCRMLib.TRX_ADM_LOGIN_RESP LOGIN_EXECUTIVE(StructNxLib.LOGIN_INFO oLogin)
    {
      
      StructCRMLib.TRX_ADM_LOGIN_RESP oInfo = new StructCRMLib.TRX_ADM_LOGIN_RESP();
      try
      {
        if (oLogin == null) return oInfo;

        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();

        StructNxLib.EXEC_LOGIN_RESP oRespLogin = oExecutiveLib.LOGIN_EXECUTIVE_v2(oLogin);

        oInfo.ExecId = oRespLogin.ExecID;
        oInfo.CreatedBy = oRespLogin.CreatedBy;

        // This placeholder key remains only when login fails; a successful login overwrites it
        // with the generated session.
        oInfo.Key = "test";
        oInfo.Name = "";
        oInfo.Email = "";
        oInfo.RoleType = (int)oRespLogin.oRole;
        // Only PARTNER-role logins look up their partner code, taking the first row whose execid
        // matches the executive id.
        if(oRespLogin.oRole == StructNxLib.EXEC_ROLE_TYPE.PARTNER)
        {
          string checkStr = "select PartnerCode from tbl_EC_Partners with (nolock) where execid = @ExecID ";
          using (SqlCommand command = new SqlCommand(checkStr, oConnection))
          {
            command.Parameters.Add("@ExecID", oRespLogin.ExecID);

            using (SqlDataReader oReader = command.ExecuteReader())
            {
              if (oReader.Read())
              {
                if (!oReader.IsDBNull(0))
                  oInfo.Code = Convert.ToString(oReader.GetValue(0));
              }
            }
          }

        }

        // The library signals success by a positive ExecID, and a session is generated only then.
        if(oInfo.ExecId > 0)
        {
           AuthenticationAPI.SESSION_CREATE session =  oAuthenticateObj.GENERATE_USER_SESSION(oInfo.ExecId);
          oInfo.Key = session.Session;
          oLogMsg.logMsg("LOGIN_EXECUTIVE " + oInfo.ExecId.ToString(), StructNxLib.LogItemSeverity.FATAL);
        }
        else
        {
          oInfo.ERR_MSG = "Failed to make login ";
          oLogMsg.logMsg("LOGIN_EXECUTIVE " + oInfo.ERR_MSG, StructNxLib.LogItemSeverity.FATAL);
        }

      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("LOGIN_EXECUTIVE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oInfo;
    }

    /// <summary>
    /// Fetches one executive's details through the library after the creator-versus-session check,
    /// returning an empty EXECUTIVE_INFO_RO on null input or mismatch.
    /// </summary>
    public StructNxLib.EXECUTIVE_INFO_RO GET_EXECUTIVE_BYID(StructNxLib.LOGIN_PERMIT_INFO oPermit)
    {
      StructNxLib.EXECUTIVE_INFO_RO oRet = new StructNxLib.EXECUTIVE_INFO_RO();
      try
      {
        if (oPermit == null) return oRet;

        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();

        if(oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oPermit.Key);
          if (oPermit.CreatedBy != oSess.Login)
          {
            oLogMsg.logMsg("GET_EXECUTIVE_BYID: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        oRet = oExecutiveLib.GET_EXECUTIVE_BYID_V2(oPermit);

      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("GET_EXECUTIVE_BYID " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Changes an executive password through the library, but only when the session login matches
    /// CreatedBy.
    /// </summary>
    public StructNxLib.Ret_BOOL CHANGE_EXEC_PWD(StructNxLib.LOGIN_CHNG_PWD oChangePwd)
    {
      StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();
      try
      {
        oRet.Result = false;

        if (oChangePwd == null) return oRet;

        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();

        if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oChangePwd.Key);
          if (oChangePwd.CreatedBy != oSess.Login)
          {
            oLogMsg.logMsg("CHANGE_EXEC_PWD: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        oRet = oExecutiveLib.CHANGE_EXEC_PWD(oChangePwd);

      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("CHANGE_EXEC_PWD " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Saves the CRM settings, inserting a row when tbl_Settings is empty and otherwise updating.
    /// The table is thus handled as a single settings record. The caller must pass the
    /// creator-versus-session check when authentication is on.
    /// </summary>
    public StructNxLib.Ret_BOOL ADD_CRM_SETTINGS(StructCRMLib.TRX_MST_SETTINGS oSetting)
    {
      StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();
      try
      {
        oRet.Result = false;

        if (oSetting == null) return oRet;

        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();
        if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLED)
        {
          AuthenticationAPI.SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oSetting.Key);
          if (oSetting.CreatedBy != oSess.Login)
          {
            oLogMsg.logMsg("ADD_CRM_SETTINGS: Invalid sesson #" + oSess.Login.ToString(), StructNxLib.LogItemSeverity.FATAL);
            return oRet;
          }
        }

        // The row count decides between insert and update; any value above zero selects the
        // update.
        int count = 0;
        string sql = "Select count(*) from tbl_Settings with (nolock)";
        using (SqlCommand command = new SqlCommand(sql, oConnection))
        {
          using (SqlDataReader oReader = command.ExecuteReader())
          {
            if (oReader.Read())
            {
              if (!oReader.IsDBNull(0))
              {
                count = Convert.ToInt32(oReader.GetValue(0));
              }
            }
          }
        }

        string addStr = "Insert into tbl_Settings ([KycID], [SignupID], [WhatsAppID], [AgentID], [AccountSeries], [FT_W2W], [FT_A2A], [FT_DEPT], [FT_WDRAW], [W2W_Comm], [A2A_Comm], [oA2A_ExecType],[oW2W_ExecType], [FT_OPENPOS], [IB_ReferURLID], [WT_URL], [WT_URL_KEY], [Alert], [CreatedOn],[DEPO_Comm],[WDRAW_Comm],[oWLT_PWD],[oWLT_ID])";
        addStr += " values (@oKYCMode,@oSignupMode,@WTSConnect,@AgentCode,@SeriesACC,@FT_W2W,@FT_A2A,@oFT_Dept,@oFT_WDRAW,@W2W_Comm,@A2A_Comm,@oA2A_ExecType,@oW2W_ExecType,@FT_A2A_Externl,@oIB_URL, @oWLT_URL, @oWLT_KEY, @oAlerts, @dtTime,@DEPO_Comm,@WDRAW_Comm,@oWLT_PWD,@oWLT_ID )";

        // The update has no WHERE clause, so it rewrites every row of tbl_Settings with the same
        // values.
        string updateStr = "Update tbl_Settings set [KycID] = @oKYCMode, [SignupID] = @oSignupMode, [WhatsAppID] = @WTSConnect, [AgentID] = @AgentCode, [AccountSeries] = @SeriesACC, [FT_W2W] =@FT_W2W, [FT_A2A] = @FT_A2A, ";
        updateStr += " [FT_DEPT] =@oFT_Dept, [FT_WDRAW] =@oFT_WDRAW,[W2W_Comm] =@W2W_Comm, [A2A_Comm] =@A2A_Comm, [oA2A_ExecType] =@oA2A_ExecType,[oW2W_ExecType]=@oW2W_ExecType, [FT_OPENPOS] =@FT_A2A_Externl, [IB_ReferURLID] = @oIB_URL, [WT_URL] = @oWLT_URL, [WT_URL_KEY] = @oWLT_KEY, [Alert] = @oAlerts, [CreatedOn] =@dtTime,[DEPO_Comm] = @DEPO_Comm, [WDRAW_Comm] = @WDRAW_Comm,[oWLT_PWD] =@oWLT_PWD,[oWLT_ID] =@oWLT_ID ";

        // Both statements use the same parameter names, so one parameter block below serves
        // whichever is chosen.
        string execStr = addStr;
        if (count > 0)
          execStr = updateStr;

        System.DateTime dtTime = System.DateTime.Now.ToUniversalTime();

        using (SqlCommand command = new SqlCommand(execStr, oConnection))
        {
          command.Parameters.Add("@oKYCMode", oSetting.oKYCMode);
          command.Parameters.Add("@oSignupMode", oSetting.oSignupMode);
          command.Parameters.Add("@WTSConnect", oSetting.WTSConnect);
          command.Parameters.Add("@AgentCode", oSetting.AgentCode);
          command.Parameters.Add("@SeriesACC", oSetting.SeriesACC);
          command.Parameters.Add("@FT_W2W", oSetting.FT_W2W);
          command.Parameters.Add("@FT_A2A", oSetting.FT_A2A);
          command.Parameters.Add("@oFT_Dept", oSetting.oFT_Dept);
          command.Parameters.Add("@oFT_WDRAW", oSetting.oFT_WDRAW);
          command.Parameters.Add("@W2W_Comm", oSetting.W2W_Comm);
          command.Parameters.Add("@A2A_Comm", oSetting.A2A_Comm);
          command.Parameters.Add("@oA2A_ExecType", oSetting.oA2A_ExecType);
          command.Parameters.Add("@oW2W_ExecType", oSetting.oW2W_ExecType);
          command.Parameters.Add("@FT_A2A_Externl", oSetting.FT_A2A_Externl);

          command.Parameters.Add("@oIB_URL", oSetting.oIB_URL);
          command.Parameters.Add("@oWLT_URL", oSetting.oWLT_URL);
          command.Parameters.Add("@oWLT_KEY", oSetting.oWLT_KEY);

          // Alerts are stored as their numeric values joined by commas; for example, two alerts
          // with values 1 and 4 are stored as "1,4". A null oAlerts throws, which is caught and
          // reported as a failed save.
          command.Parameters.Add("@oAlerts", string.Join(",", oSetting.oAlerts.Select(a => ((short)a).ToString())));
          command.Parameters.Add("@dtTime", dtTime);
          command.Parameters.Add("@DEPO_Comm", oSetting.DEPO_Comm);
          command.Parameters.Add("@WDRAW_Comm", oSetting.WDRAW_Comm);

          command.Parameters.Add("@oWLT_PWD", oSetting.oWLT_PWD);
          command.Parameters.Add("@oWLT_ID", oSetting.oWLT_ID);

          command.ExecuteNonQuery();
          oRet.Result = true;
          oRet.MSG_USER = "CRM Settings Saved Sucecssfully ";

          // The success message is also written to the log, at FATAL severity like the failure
          // path.
          oLogMsg.logMsg("ADD_CRM_SETTINGS " + oRet.MSG_USER, StructNxLib.LogItemSeverity.FATAL);

        }

      }
      catch (Exception ex)
      {
        // On any exception the caller receives this user-facing message with Result still false.
        oRet.MSG_USER = "Failed to save information, please relogin and try ";
        oLogMsg.logMsg("ADD_CRM_SETTINGS " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }

    /// <summary>
    /// Reads the CRM settings from the first row of tbl_Settings into TRX_MST_SETTINGS. On a null
    /// argument, an empty table or a null KycID it returns a default object.
    /// </summary>
    public StructCRMLib.TRX_MST_SETTINGS GET_CRM_SETTINGS(StructCRMLib.TRX_IN_PARAM oParam)
    {
      StructCRMLib.TRX_MST_SETTINGS oRet = new StructCRMLib.TRX_MST_SETTINGS();
      try
      {
        if (oParam == null) return oRet;

        if (oConnection.State != System.Data.ConnectionState.Open) this.InitializeDB();

        string sql = "Select [KycID], [SignupID], [WhatsAppID], [AgentID], [AccountSeries], [FT_W2W], [FT_A2A], [FT_DEPT], [FT_WDRAW], [FT_OPENPOS], [IB_ReferURLID], [WT_URL], [WT_URL_KEY], [Alert], [CreatedOn],[DEPO_Comm],[WDRAW_Comm], [W2W_Comm], [A2A_Comm],[oA2A_ExecType],[oW2W_ExecType],[oWLT_PWD],[oWLT_ID], DefPlanID from tbl_Settings with (nolock)";
        using (SqlCommand command = new SqlCommand(sql, oConnection))
        {
          using (SqlDataReader oReader = command.ExecuteReader())
          {
            // Only the first row is read, matching the single-record use in ADD_CRM_SETTINGS.
            if (oReader.Read())
            {
              if (!oReader.IsDBNull(0))
              {
                // Integer columns are cast back to their enums; the values were stored by
                // ADD_CRM_SETTINGS through the same enum types.
                oRet.oKYCMode = (StructCRMLib.KYC_REQUIRE_MODE)(short)Convert.ToInt32(oReader.GetValue(0));
                oRet.oSignupMode = (StructCRMLib.SIGNUP_MODE)(short)Convert.ToInt32(oReader.GetValue(1));
                oRet.WTSConnect =  (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(2));
                oRet.AgentCode = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(3));
                oRet.SeriesACC = Convert.ToInt64(oReader.GetValue(4));
                oRet.FT_W2W = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(5));
                oRet.FT_A2A = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(6));
                oRet.oFT_Dept = (StructNxLib.AUTO_MANUAL)Convert.ToInt32(oReader.GetValue(7));
                oRet.oFT_WDRAW = (StructNxLib.AUTO_MANUAL)Convert.ToInt32(oReader.GetValue(8));
                oRet.FT_A2A_Externl = (StructNxLib.ENABLE_DISABLE)Convert.ToInt32(oReader.GetValue(9));
                oRet.oIB_URL = (StructCRMLib.IB_REFER_URL)(short)Convert.ToInt32(oReader.GetValue(10));

                oRet.oWLT_URL = Convert.ToString(oReader.GetValue(11));
                oRet.oWLT_KEY = Convert.ToString(oReader.GetValue(12));

                string alert = Convert.ToString(oReader.GetValue(13));

                // Enum.Parse accepts the numeric strings written by ADD_CRM_SETTINGS. For example,
                // "1,4" becomes the two ALERT_INFO members with values 1 and 4, and an empty
                // string gives an empty list.
                oRet.oAlerts = alert.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(value => (StructCRMLib.ALERT_INFO)Enum.Parse(typeof(StructCRMLib.ALERT_INFO), value)).ToList();

                System.DateTime dtTime = Convert.ToDateTime(oReader.GetValue(14));
                // The stored time is returned as a sortable text string instead of a DateTime.
                oRet.dtTime = dtTime.ToString("yyyy-MM-dd HH:mm:ss");
                oRet.DEPO_Comm = Convert.ToDouble(oReader.GetValue(15));
                oRet.WDRAW_Comm = Convert.ToDouble(oReader.GetValue(16));
                oRet.W2W_Comm = Convert.ToDouble(oReader.GetValue(17));
                oRet.A2A_Comm = Convert.ToDouble(oReader.GetValue(18));
                oRet.oA2A_ExecType = (StructNxLib.AUTO_MANUAL)Convert.ToInt32(oReader.GetValue(19));
                oRet.oW2W_ExecType = (StructNxLib.AUTO_MANUAL)Convert.ToInt32(oReader.GetValue(20));
                oRet.oWLT_PWD =  Convert.ToString(oReader.GetValue(21));
                oRet.oWLT_ID = Convert.ToString(oReader.GetValue(22));

                // DefPlanID is read here but not written by ADD_CRM_SETTINGS. A null in this or
                // any earlier converted column throws, and the partly filled object is returned
                // after logging.
                oRet.DefPlaNid = Convert.ToInt32(oReader.GetValue(23));
              }


            }
          }
        }
      }
      catch (Exception ex)
      {
        oLogMsg.logMsg("GET_USER_KYCF_INFO: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.FATAL);
      }
      return oRet;
    }
  }
}
