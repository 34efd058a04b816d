/*
 * Reads, adds, updates and deletes deposit-source rows through the shared oConnection. The v2,
 * admin, delete and exchange-rate methods use tbl_Dept_Source_v2, while ADD_ADM_DEPT_SOURCE and
 * GET_DEPT_SOURCE use tbl_Dept_Source. Every method calls InitializeDB when the connection is not
 * open, and all but GET_DEPT_SOURCE check the caller's session when oAuthenticate is enabled.
 * Readers run a count query, then a row query built with the same filter; the v2 readers decrypt
 * Reserve columns through oGenerateRef and keep only rows whose markers match. Exceptions are
 * caught, logged through oLogMsg and turned into the default result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;

using LoggerNxLib;
using WalletAPI;
using MailerNxLib;
using MessageNxLib;
using ExecutiveLib;
using CommissionLib;
using DepositLib;
using SupportTicketNxLib;
using StructCRMLib;
using StructNxLib;
using GenerateRefLib;
using AuthenticationAPI;
using static AuthenticationAPI.AuthenticationAPI;

namespace Bravifen
{
	public partial class Bravifen
	{

            #region Get_DEPT_SOURCE
            /// <summary>
            /// Returns deposit sources from tbl_Dept_Source_v2, filtered by source id (Reserve1)
            /// and creator (Reserve3), with Reserve2 as the admin id checked against the session.
            /// Count is the count query's total, but lstGet holds only rows that pass the marker
            /// check, so lstGet can be shorter than Count. On null input or a failed session the
            /// caller gets an empty list. On an exception the list may be empty or partly filled,
            /// and no exception reaches the caller.
            /// </summary>
            public TRX_DEPT_SOURCE_GET_ALL GET_DEPT_SOURCE_v2 (TRX_IN_PARAM oParam)
        {
            TRX_DEPT_SOURCE_GET_ALL oRet = new TRX_DEPT_SOURCE_GET_ALL();
            // The list exists before any early return, so every return path hands back a non-null
            // lstGet.
            oRet.lstGet = new List<TRX_DEPT_SOURCE_GET>();
            try
            {
                if (oParam == null)
                    return oRet;
                // The connection is shared by every method here, so it is reopened on demand
                // before any command is built on it.
                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                // A null Reserve1 converts to 0, which drops the DeptID filter. An empty or
                // non-numeric string throws FormatException, which the catch below logs, giving an
                // empty result.
                int SourceId = Convert.ToInt32(oParam.Reserve1);

                // iAdmin stays 0 when Reserve2 is null or empty. With authentication enabled, that
                // case always fails the session check below, because Login must be non-zero and
                // equal to iAdmin.
                int iAdmin = 0;
                if (oParam.Reserve2 != null)
                {
                    if (oParam.Reserve2.Length > 0)
                        iAdmin = Convert.ToInt32(oParam.Reserve2);
                }

                int iCreatedby = 0;
                if (oParam.Reserve3 != null)
                {
                    if (oParam.Reserve3.Length > 0)
                        iCreatedby = Convert.ToInt32(oParam.Reserve3);
                }

                // A missing creator falls back to oExecutiveLib.GET_ADMIN_ID(). If that also gives
                // 0 or less, the queries below filter on a literal [Createdby] = 0 instead of a
                // parameter.
                if (iCreatedby == 0)
                    iCreatedby = oExecutiveLib.GET_ADMIN_ID();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // The session is accepted only when the login it resolves to is non-zero and
                    // equals the admin id the caller claimed. For example, Reserve2 "7" with a
                    // session login of 9 is rejected and logged.
                    if (iAdmin != oSess.Login || oSess.Login == 0)
                    {
                        oLogMsg.logMsg("GET_DEPT_SOURCE_v2: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }


                // The count runs over the same filter as the row query built later, so Count
                // reflects matching rows before any decryption-based filtering.
                string sSql = "Select count(*) from tbl_Dept_Source_v2 with (nolock) ";

                // bWhere records whether a WHERE is already present, so the creator clause is
                // joined with "and". For example, SourceId 5 and creator 12 give "... where
                // [DeptID] = @SourceId and [Createdby] = @ExecID", while SourceId 0 and creator 0
                // give "... where [Createdby] = 0 ".
                bool bWhere = false;
                if (SourceId > 0)
                {
                    bWhere = true;
                    sSql += " where [DeptID] = @SourceId" ;
                }

                if (iCreatedby > 0)
                {
                    if (!bWhere)
                        sSql += " where [Createdby] = @ExecID";
                    else
                        sSql += " and [Createdby] = @ExecID";
                }
                else
                {
                    if (!bWhere)
                        sSql += " where [Createdby] = 0 ";
                    else
                        sSql += " and [Createdby] = 0 ";
                }


                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    // Both parameters are added regardless of which clauses were appended to the
                    // text.
                    cmd.Parameters.Add("@SourceId", SourceId);
                    cmd.Parameters.Add("@ExecID", iCreatedby);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                // Count is the raw number of matching rows, not the number of
                                // entries that end up in lstGet.
                                oRet.Count = Convert.ToInt32(reader.GetValue(0));
                            }
                        }

                    }
                }
                // The row query is rebuilt with the same filter as the count. Its column order is
                // fixed because the loop below reads by ordinal, so indexes 0 to 15 must keep
                // following this list.
                sSql = "Select [DeptID], [Type], [Fee], [Processing], [Currency], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [CreatedOn], DeptName, [BaseCurr], [ExchRate] from tbl_Dept_Source_v2 with (nolock) ";
                bWhere = false;
                if (SourceId > 0)
                {
                    bWhere = true;
                    sSql += " where [DeptID] = @SourceId";
                }
                if (iCreatedby > 0)
                {
                    if (!bWhere)
                        sSql += " where [Createdby] = @ExecID";
                    else
                        sSql += " and [Createdby] = @ExecID";
                }
                else
                {
                    if (!bWhere)
                        sSql += " where [Createdby] = 0 ";
                    else
                        sSql += " and [Createdby] = 0 ";
                }

                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    // @SourceId is added only when its clause is present, while @ExecID is always
                    // added, even when the text holds the literal 0 instead.
                    if (SourceId > 0)
                        cmd.Parameters.Add("@SourceId", SourceId);
                    cmd.Parameters.Add("@ExecID", iCreatedby);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Rows with a NULL DeptID are skipped entirely.
                            if (!reader.IsDBNull(0))
                            {
                                TRX_DEPT_SOURCE_GET g_Dept = new TRX_DEPT_SOURCE_GET();
                                g_Dept.oSource = new TRX_DEPT_SOURCE();
                                g_Dept.Tm = new TIMESTAMP_INFO();
                                g_Dept.BankID = Convert.ToInt32(reader.GetValue(0));
                                // The stored Type is cast straight to CMT_DEPT_SOURCE, with no
                                // check that the number is a defined member.
                                g_Dept.oSource.Source = (CMT_DEPT_SOURCE)Convert.ToInt32(reader.GetValue(1));
                                g_Dept.oSource.Fee = Convert.ToDouble(reader.GetValue(2));
                                g_Dept.oSource.Processing= Convert.ToString(reader.GetValue(3));
                                g_Dept.oSource.Currency = Convert.ToString(reader.GetValue(4));

                                // Reserve1 to Reserve5 are read as stored text. Convert.ToString
                                // turns a NULL column (DBNull) into an empty string, so the Length
                                // checks below treat NULL as empty.
                                string Reserve1 = Convert.ToString(reader.GetValue(5));
                                string Reserve2 = Convert.ToString(reader.GetValue(6));
                                string Reserve3 = Convert.ToString(reader.GetValue(7));
                                string Reserve4 = Convert.ToString(reader.GetValue(8));
                                string Reserve5 = Convert.ToString(reader.GetValue(9));

                                // A row is added to the result only when both flags end up true.
                                bool bQuito = false;
                                bool bYU893 = false;

                                // The decrypted Reserve1 must contain exactly one caret, not at
                                // position 0, with the literal "QUITO" after it. For example,
                                // "abc^QUITO" sets Reserve1 to "abc", whereas "^QUITO", "abc" or
                                // "a^b^QUITO" leave bQuito false and drop the row. Reserve1 is
                                // decrypted without an empty check.
                                string sDecrpt = oGenerateRef.Decrypt(Reserve1);
                                if (sDecrpt.IndexOf('^') > 0)
                                {
                                    string[] sDecr = sDecrpt.Split('^');
                                    if (sDecr.Length == 2)
                                    {
                                        if (sDecr[1] == "QUITO")
                                        {
                                            g_Dept.oSource.Reserve1 = sDecr[0];
                                            bQuito = true;
                                          
                                        }
                                    }
                                  
                                }
                                // An empty Reserve2 counts as passing, so such rows are still
                                // kept. A non-empty value must decrypt to one part, a caret and
                                // the literal "YU893", and only the part before the caret is
                                // returned.
                                if (Reserve2.Length > 0)
                                {
                                    string sDecrpt_2 = oGenerateRef.Decrypt(Reserve2);
                                    if (sDecrpt_2.IndexOf('^') > 0)
                                    {
                                        string[] sDecr = sDecrpt_2.Split('^');
                                        if (sDecr.Length == 2)
                                        {
                                            if (sDecr[1] == "YU893")
                                            {
                                                g_Dept.oSource.Reserve2 = sDecr[0];
                                                bYU893 = true;
                                            }
                                        }
                                    }
                                }
                                else
                                    bYU893 = true;


                                // Reserve3 to Reserve5 are decrypted only for rows that are kept,
                                // and Reserve6 and Reserve7 are returned as stored.
                                if (bYU893 && bQuito)
                                {
                                    g_Dept.oSource.Reserve3 = oGenerateRef.Decrypt(Reserve3);
                                    g_Dept.oSource.Reserve4 = oGenerateRef.Decrypt(Reserve4);
                                    g_Dept.oSource.Reserve5 = oGenerateRef.Decrypt(Reserve5);

                                    g_Dept.oSource.Reserve6 = Convert.ToString(reader.GetValue(10));
                                    g_Dept.oSource.Reserve7 = Convert.ToString(reader.GetValue(11));
                                    // CreatedOn is formatted in 24-hour form, for example
                                    // "2020-01-31 14:05:09". A NULL CreatedOn or ExchRate throws
                                    // InvalidCastException here, which ends the loop in the catch
                                    // and returns the rows added so far.
                                    g_Dept.Tm.Tm_Str = Convert.ToDateTime(reader.GetValue(12)).ToString("yyyy-MM-dd HH:mm:ss");
                                    g_Dept.oSource.DeptName = Convert.ToString(reader.GetValue(13));
                                    g_Dept.oSource.BaseCurr = Convert.ToString(reader.GetValue(14));
                                    g_Dept.oSource.ExchRate = Convert.ToDouble(reader.GetValue(15));
                                    oRet.lstGet.Add(g_Dept);
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception Ex)
            {
                // Any exception from parsing, the database or decryption ends here. Count and
                // lstGet keep whatever was set before the failure.
                oLogMsg.logMsg("GET_DEPT_SOURCE: " + Ex.Message.ToString(), LogItemSeverity.ERROR);

            }
            return oRet;
        }
        #endregion

        #region Get_ADM_DEPT_SOURCE_v2
        /// <summary>
        /// The admin read over tbl_Dept_Source_v2 narrows by creator only when that creator is a
        /// partner key in ht_PartnerInfo, and otherwise returns rows from all creators. It also
        /// returns each row's Createdby and the partner's name, and leaves the marker on in
        /// Reserve1. Reserve1 is the source id, Reserve2 the admin id and Reserve3 the creator.
        /// </summary>
        public TRX_DEPT_ADM_SOURCE_GET_ALL GET_ADM_DEPT_SOURCE_v2(TRX_IN_PARAM oParam)
        {
            TRX_DEPT_ADM_SOURCE_GET_ALL oRet = new TRX_DEPT_ADM_SOURCE_GET_ALL();
            oRet.lstGet = new List<TRX_DEPT_ADM_SOURCE_GET>();
            try
            {
                if (oParam == null)
                    return oRet;
                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                int SourceId = Convert.ToInt32(oParam.Reserve1);

                int iCreatedby = 0;
                // A null or empty Reserve3 leaves the creator at 0, which is resolved later
                // through GET_ADMIN_ID.
                if (oParam.Reserve3 != null)
                {
                    if (oParam.Reserve3.Length > 0)
                        iCreatedby = Convert.ToInt32(oParam.Reserve3);

                }
               
                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {

                    // Reserve2 is converted without an empty check. Null becomes 0, which always
                    // fails the comparison below, and an empty string throws and is caught,
                    // returning an empty list.
                    int iAdmin = Convert.ToInt32(oParam.Reserve2);
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    if (iAdmin != oSess.Login || oSess.Login == 0)
                    {
                        oLogMsg.logMsg("GET_DEPT_SOURCE_v2: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                // The creator fallback runs after the session check here. The check does not
                // depend on it because it compares iAdmin, not the creator.
                if (iCreatedby == 0)
                    iCreatedby = oExecutiveLib.GET_ADMIN_ID();


                string sSql = "Select count(*) from tbl_Dept_Source_v2 with (nolock) ";

                bool bWhere = false;
                if (SourceId > 0)
                {
                    bWhere = true;
                    sSql += " where [DeptID] = @SourceId";
                }

                if(iCreatedby > 0)
                {
                    // Only a creator found as a key in ht_PartnerInfo narrows the query. For
                    // example, creator 12 missing from the table adds no Createdby clause, so
                    // SourceId 0 returns every row. There is no "[Createdby] = 0" branch as in
                    // GET_DEPT_SOURCE_v2.
                    if (ht_PartnerInfo.Contains(iCreatedby))
                    {
                        if (!bWhere)
                            sSql += " where [Createdby] = @_ExecID";
                        else
                            sSql += " and [Createdby] = @_ExecID";
                    }
                }
                

                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@SourceId", SourceId);
                    // @_ExecID is added even when the creator clause was not appended.
                    cmd.Parameters.Add("@_ExecID", iCreatedby);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                oRet.Count = Convert.ToInt32(reader.GetValue(0));
                            }
                        }

                    }
                }

                // Same columns as GET_DEPT_SOURCE_v2 plus Createdby at ordinal 16, which supplies
                // ExexID and the partner name.
                sSql = "Select [DeptID], [Type], [Fee], [Processing], [Currency], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [CreatedOn], DeptName, [BaseCurr], [ExchRate], Createdby from tbl_Dept_Source_v2 with (nolock) ";
                bWhere = false;
                if (SourceId > 0)
                {
                    bWhere = true;
                    sSql += " where [DeptID] = @SourceId";
                }
                if (iCreatedby > 0)
                {
                    if (ht_PartnerInfo.Contains(iCreatedby))
                    {
                        if (!bWhere)
                            sSql += " where [Createdby] = @_ExecID";
                        else
                            sSql += " and [Createdby] = @_ExecID";
                    }
                }

                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    if (SourceId > 0)
                        cmd.Parameters.Add("@SourceId", SourceId);
                    cmd.Parameters.Add("@_ExecID", iCreatedby);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                TRX_DEPT_ADM_SOURCE_GET g_Dept = new TRX_DEPT_ADM_SOURCE_GET();
                                g_Dept.oSource = new TRX_DEPT_SOURCE();
                                g_Dept.Tm = new TIMESTAMP_INFO();
                                g_Dept.BankID = Convert.ToInt32(reader.GetValue(0));
                                g_Dept.oSource.Source = (CMT_DEPT_SOURCE)Convert.ToInt32(reader.GetValue(1));
                                g_Dept.oSource.Fee = Convert.ToDouble(reader.GetValue(2));
                                g_Dept.oSource.Processing = Convert.ToString(reader.GetValue(3));
                                g_Dept.oSource.Currency = Convert.ToString(reader.GetValue(4));

                                string Reserve1 = Convert.ToString(reader.GetValue(5));
                                string Reserve2 = Convert.ToString(reader.GetValue(6));
                                string Reserve3 = Convert.ToString(reader.GetValue(7));
                                string Reserve4 = Convert.ToString(reader.GetValue(8));
                                string Reserve5 = Convert.ToString(reader.GetValue(9));

                                // Reserve3 to Reserve5 are decrypted before the marker check and
                                // only when non-empty. An empty column gives "", not a decrypt
                                // call.
                                g_Dept.oSource.Reserve3 = "";
                                if (Reserve3.Length > 0)
                                    g_Dept.oSource.Reserve3 = oGenerateRef.Decrypt(Reserve3);

                                g_Dept.oSource.Reserve4 = "";
                                if (Reserve4.Length > 0)
                                    g_Dept.oSource.Reserve4 = oGenerateRef.Decrypt(Reserve4);

                                g_Dept.oSource.Reserve5 = "";
                                if (Reserve5.Length > 0)
                                    g_Dept.oSource.Reserve5 = oGenerateRef.Decrypt(Reserve5);


                                bool bQuito = false;
                                bool bYU893 = false;
                                // The marker check is the same as in GET_DEPT_SOURCE_v2: exactly
                                // one caret after position 0, with "QUITO" after it.
                                string sDecrpt = oGenerateRef.Decrypt(Reserve1);
                                if (sDecrpt.IndexOf('^') > 0)
                                {
                                    string[] sDecr = sDecrpt.Split('^');
                                    if (sDecr.Length == 2)
                                    {
                                        if (sDecr[1] == "QUITO")
                                        {
                                            // The admin result keeps the marker, so "abc^QUITO"
                                            // becomes "abc_QUITO", whereas GET_DEPT_SOURCE_v2
                                            // returns just "abc".
                                            g_Dept.oSource.Reserve1 = sDecr[0] + "_"+ sDecr[1];
                                            bQuito = true;
                                        }
                                    }

                                }
                                // As in GET_DEPT_SOURCE_v2, an empty Reserve2 passes, and a
                                // non-empty one must carry the "YU893" marker after a single
                                // caret.
                                if (Reserve2.Length > 0)
                                {
                                    string sDecrpt_2 = oGenerateRef.Decrypt(Reserve2);
                                    if (sDecrpt_2.IndexOf('^') > 0)
                                    {
                                        string[] sDecr = sDecrpt_2.Split('^');
                                        if (sDecr.Length == 2)
                                        {
                                            if (sDecr[1] == "YU893")
                                            {
                                                g_Dept.oSource.Reserve2 = sDecr[0];
                                                bYU893 = true;
                                            }
                                        }
                                    }
                                }
                                else
                                    bYU893 = true;


                                if (bYU893 && bQuito)
                                {

                                    g_Dept.oSource.Reserve6 = Convert.ToString(reader.GetValue(10));
                                    g_Dept.oSource.Reserve7 = Convert.ToString(reader.GetValue(11));
                                    // A NULL CreatedOn or ExchRate throws here and returns the
                                    // rows gathered before it.
                                    g_Dept.Tm.Tm_Str = Convert.ToDateTime(reader.GetValue(12)).ToString("yyyy-MM-dd HH:mm:ss");
                                    g_Dept.oSource.DeptName = Convert.ToString(reader.GetValue(13));
                                    g_Dept.oSource.BaseCurr = Convert.ToString(reader.GetValue(14));
                                    g_Dept.oSource.ExchRate = Convert.ToDouble(reader.GetValue(15));

                                    // A NULL Createdby leaves ExexID at its default and Name
                                    // unset.
                                    if (!reader.IsDBNull(16))
                                    {
                                        g_Dept.ExexID = Convert.ToInt32(reader.GetValue(16));

                                        // Name comes from the cached partner record, and the cast
                                        // requires that entry to be a TRX_PARTNER_GET. A creator
                                        // absent from the cache still gets ExexID but no Name.
                                        if (ht_PartnerInfo.Contains(g_Dept.ExexID))
                                        {
                                            TRX_PARTNER_GET oPartner = (TRX_PARTNER_GET)ht_PartnerInfo[g_Dept.ExexID];
                                            g_Dept.Name = oPartner.oPartner.Name;
                                        }
                                    }

                                    oRet.lstGet.Add(g_Dept);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Exceptions stop the read and are only logged, so the caller sees Count and any
                // rows gathered before the failure.
                oLogMsg.logMsg("GET_ADM_DEPT_SOURCE_v2: " + Ex.Message.ToString(), LogItemSeverity.ERROR);

            }
            return oRet;
        }

        #endregion

        #region DEL_ADM_DEPT_SOURCE_v2
        /// <summary>
        /// Deletes the tbl_Dept_Source_v2 rows whose DeptID equals Reserve1, after confirming that
        /// at least one exists. Reserve2 is the admin id checked against the session. Result is
        /// true only after the delete command runs.
        /// </summary>
        public Ret_BOOL DEL_ADM_DEPT_SOURCE_v2(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRetBool = new Ret_BOOL();
            try
            {
                // Result starts false, so a null input, a rejected session or an exception all
                // report failure.
                oRetBool.Result = false;
                if (oParam == null)
                    return oRetBool;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                // A null Reserve1 gives 0, which matches no row under normal identity ids and ends
                // in the "not valid" branch. An empty string throws and is caught.
                int SourceId = Convert.ToInt32(oParam.Reserve1);

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {

                    int iAdmin = Convert.ToInt32(oParam.Reserve2);
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    if (iAdmin != oSess.Login || oSess.Login == 0)
                    {
                        oLogMsg.logMsg("DEL_ADM_DEPT_SOURCE_v2: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                        return oRetBool;
                    }
                }

                int SourceCnt = 0;
                // The existence check uses the same DeptID filter as the delete, so a missing id
                // never reaches the DELETE.
                string sSql = "Select count(*)  from [tbl_Dept_Source_v2] with (nolock) where [DeptID] = @SourceId ";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@SourceId", SourceId);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                SourceCnt = Convert.ToInt32(reader.GetValue(0));
                            }
                        }

                    }
                }

                if (SourceCnt > 0)
                {
                    string strQuery = " DELETE FROM [tbl_Dept_Source_v2] where [DeptID] = @SourceId";

                    using (SqlCommand strCmd = new SqlCommand(strQuery, oConnection))
                    {
                        strCmd.Parameters.Add("@SourceId", SourceId);

                        // Result becomes true once ExecuteNonQuery returns, without looking at the
                        // affected-row count. An exception in the delete leaves Result false and
                        // MSG_USER unset.
                        strCmd.ExecuteNonQuery();
                        oRetBool.Result = true;
                        oRetBool.MSG_USER = "Source Deleted successfully ";
                    }
                }
                else
                {
                    // An id of 0 or one with no row reports "Source Id Not Valid" to the caller
                    // and logs it.
                    oRetBool.MSG_USER = "Source Id Not Valid ";
                    oLogMsg.logMsg("DEL_ADM_DEPT_SOURCE_v2 " + oRetBool.MSG_USER.ToString(), LogItemSeverity.ERROR);
                }
            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("DEL_ADM_DEPT_SOURCE_v2: " + Ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRetBool;
        }

        #endregion

        #region UPDATE_ADM_DEPT_EXCH_RATE
        /// <summary>
        /// Sets ExchRate for the tbl_Dept_Source_v2 row with DeptID Reserve1 to the value in
        /// Reserve2, then emails support the old and new rates. Here the admin id comes from
        /// Reserve3, unlike the other methods, which use Reserve2.
        /// </summary>
        public Ret_BOOL UPDATE_ADM_DEPT_EXCH_RATE(TRX_IN_PARAM oParam)
        {
            Ret_BOOL oRetBool = new Ret_BOOL();
            oRetBool.Result = false;
            try
            {
                int SourceId = Convert.ToInt32(oParam.Reserve1);
                double ExchRate = Convert.ToDouble(oParam.Reserve2);

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {

                    int iAdmin = Convert.ToInt32(oParam.Reserve3);
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    if (iAdmin != oSess.Login || oSess.Login == 0)
                    {
                        oLogMsg.logMsg("DEL_ADM_DEPT_SOURCE_v2: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                        return oRetBool;
                    }
                }

                // SourceCnt holds the DeptID read back, not a count. It stays 0 when no row
                // matches, which selects the "not configured" branch.
                int SourceCnt = 0;
                double OldExchRate = 0.0;
                string sDeptName = "", sCurrency = "";

                // The old rate, name and currency are read before the update so the email can show
                // both rates. NULL columns keep the defaults 0.0 and "".
                string sSql = "Select DeptID, DeptName, ExchRate, Currency from tbl_Dept_Source_v2 with (nolock) where [DeptID] = @DeptID  ";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@DeptID", SourceId);
                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                                SourceCnt = Convert.ToInt32(reader.GetValue(0));
                            if (!reader.IsDBNull(1))
                                sDeptName = Convert.ToString(reader.GetValue(1));
                            if (!reader.IsDBNull(2))
                                OldExchRate = Convert.ToDouble(reader.GetValue(2));
                            if (!reader.IsDBNull(3))
                                sCurrency = Convert.ToString(reader.GetValue(3));

                        }

                    }
                }

                if (SourceCnt > 0)
                {
                    // The update touches only ExchRate. Name, currency and the other columns stay
                    // as read above.
                    string strQuery = "Update tbl_Dept_Source_v2 set [ExchRate] = @ExchRate where [DeptID] = @DeptID ";

                    using (SqlCommand strCmd = new SqlCommand(strQuery, oConnection))
                    {
                        strCmd.Parameters.Add("@DeptID", SourceId);
                        strCmd.Parameters.Add("@ExchRate", ExchRate);

                        strCmd.ExecuteNonQuery();
                        // Result is set true before the email is built, so a failure in MAKE_EMAIL
                        // is logged by the catch but still returns true.
                        oRetBool.Result = true;
                        oRetBool.MSG_USER = "Exchange rate for deposit been updated ";
                        oLogMsg.logMsg("UPDATE_ADM_DEPT_EXCH_RATE " + oRetBool.MSG_USER , LogItemSeverity.ERROR);

                        MAILER_PARAM oMailerParam;
                        oMailerParam = new MAILER_PARAM();
                        // The template keys are bracketed placeholders. The two rates are stored
                        // as doubles, and the name and currency as the strings read from the row.
                        Hashtable htMailer = new Hashtable();
                        htMailer.Add("[#DEPT_NAME]", sDeptName);
                        htMailer.Add("[#CURRENCY]", sCurrency);
                        htMailer.Add("[#OLD_EXCH_RATE]", OldExchRate);
                        htMailer.Add("[#NEW_EXCH_RATE]", ExchRate);

                        // Cc and Bcc are created empty rather than left null, and the only
                        // recipient is oBrok.Support_Email.
                        oMailerParam.lstTo = new System.Collections.Generic.List<string>();
                        oMailerParam.lstCc = new System.Collections.Generic.List<string>();
                        oMailerParam.lstBcc = new System.Collections.Generic.List<string>();

                        oMailerParam.lstTo.Add(oBrok.Support_Email);

                        oMailerParam.htTemplate = htMailer;
                        oMailerParam.MailType = "DEPT_SRC_EXCH_UPDT";
                        oMailerParam.Dealer = 1001;
                        oMailer.MAKE_EMAIL(oMailerParam);


                    }
                }
                else
                {
                    // No row for the given DeptID means nothing is updated and no email is sent.
                    oRetBool.MSG_USER = "Deposit source not configured ";
                    oLogMsg.logMsg("UPDATE_ADM_DEPT_EXCH_RATE " + oRetBool.MSG_USER, LogItemSeverity.ERROR);
                }


            }
            catch (Exception Ex)
            {
                oLogMsg.logMsg("UPDATE_ADM_DEPT_EXCH_RATE " + Ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRetBool;
        }
        #endregion

        #region ADD_ADM_DEPT_SOURCE

        /// <summary>
        /// Inserts or updates a deposit source in tbl_Dept_Source keyed by the pair (Type,
        /// DeptName). A new row is also added to ht_Dept_Info under its identity id. The session
        /// key and creator come from oSource.Key and oSource.CreatedBy.
        /// </summary>
        public Ret_BOOL ADD_ADM_DEPT_SOURCE(TRX_DEPT_SOURCE_ADD oSource)
        {
            Ret_BOOL oRetBool = new Ret_BOOL();
            try
            {
                oRetBool.Result = false;
                if (oSource == null)
                    return oRetBool;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLED)
                {
                    SESSION_RET oSess = oAuthenticateObj.VALIDATE_USER_SESSION(oSource.Key);
                    // Three conditions must hold: the session's login is non-zero, it equals
                    // CreatedBy, and CreatedBy is an existing executive according to
                    // oExecutiveLib.
                    if (oSource.CreatedBy != oSess.Login || oSess.Login == 0 || !oExecutiveLib.VALIDATE_EXEC_EXIST(oSource.CreatedBy))
                    {
                        oLogMsg.logMsg("ADD_ADM_DEPT_SOURCE: Invalid sesson #" + oSess.Login.ToString(), LogItemSeverity.ERROR);
                        return oRetBool;
                    }
                }

                int iCnt = 0;
                // Type and DeptName together act as the key. The same pair decides below whether
                // to insert or update.
                string sSql = "Select count(*) from tbl_Dept_Source with (nolock) where [Type] = @Source and [DeptName] = @DeptName";
                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    cmd.Parameters.Add("@Source", (int)oSource.oSource.Source);
                    cmd.Parameters.Add("@DeptName", oSource.oSource.DeptName);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                iCnt = Convert.ToInt32(reader.GetValue(0));
                            }
                        }
                    }
                }
                // No row with this key means insert, and any existing row means update.
                if (iCnt <= 0)
                {
                    // CreatedOn is stamped in UTC and set only on insert.
                    DateTime dateTime = DateTime.Now.ToUniversalTime();
                    string strQuery = "Insert into tbl_Dept_Source ([Type], [Fee], [Processing], [Currency], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [CreatedOn], DeptName)";
                    // The trailing SELECT @@IDENTITY makes the batch return the new row's identity
                    // as its single value, which ExecuteScalar reads.
                    strQuery += " values(@Source,@Fee,@Processing,@Currency,@Reserve1, @Reserve2,@Reserve3,@Reserve4,@Reserve5,@Reserve6,@Reserve7,@dateTime, @DeptName); SELECT @@IDENTITY as UserId ";

                    using (SqlCommand strCmd = new SqlCommand(strQuery, oConnection))
                    {
                        strCmd.Parameters.Add("@Source", (int)oSource.oSource.Source);
                        strCmd.Parameters.Add("@Fee", oSource.oSource.Fee);
                        strCmd.Parameters.Add("@Processing", oSource.oSource.Processing);
                        strCmd.Parameters.Add("@Currency", oSource.oSource.Currency);
                        // The Reserve values are written as supplied, with no call to
                        // oGenerateRef.
                        strCmd.Parameters.Add("@Reserve1", oSource.oSource.Reserve1);
                        strCmd.Parameters.Add("@Reserve2", oSource.oSource.Reserve2);
                        strCmd.Parameters.Add("@Reserve3", oSource.oSource.Reserve3);
                        strCmd.Parameters.Add("@Reserve4", oSource.oSource.Reserve4);
                        strCmd.Parameters.Add("@Reserve5", oSource.oSource.Reserve5);
                        strCmd.Parameters.Add("@Reserve6", oSource.oSource.Reserve6);
                        strCmd.Parameters.Add("@Reserve7", oSource.oSource.Reserve7);
                        strCmd.Parameters.Add("@dateTime", dateTime);
                        strCmd.Parameters.Add("@DeptName", oSource.oSource.DeptName);

                        object o = strCmd.ExecuteScalar();
                        oRetBool.Result = true;
                        oRetBool.MSG_USER = "Source Added successfully";

                        TRX_DEPT_SOURCE_GET oDeptSource = new TRX_DEPT_SOURCE_GET();
                        // The identity becomes BankID. The cache entry is added only when that id
                        // is not already a key, so an existing entry is never replaced.
                        oDeptSource.BankID = Convert.ToInt32(o);
                        oDeptSource.oSource = oSource.oSource;
                        if(!ht_Dept_Info.Contains(oDeptSource.BankID))
                            ht_Dept_Info.Add(oDeptSource.BankID, oDeptSource);
                    }


                }
                else
                {
                    // The update overwrites fee, processing, currency and all seven Reserve fields
                    // on every row matching the key. It leaves CreatedOn and ht_Dept_Info
                    // unchanged.
                    string strQuery = "Update tbl_Dept_Source set [Fee] = @Fee, [Processing] = @Processing, [Currency] = @Currency, [Reserve1] = @Reserve1, [Reserve2] = @Reserve2,";
                    strQuery += " [Reserve3] = @Reserve3, [Reserve4] = @Reserve4, [Reserve5] = @Reserve5, [Reserve6] = @Reserve6, [Reserve7] = @Reserve7 where [Type] = @Source and [DeptName] = @DeptName";

                    using (SqlCommand strCmd = new SqlCommand(strQuery, oConnection))
                    {
                        strCmd.Parameters.Add("@Source", (int)oSource.oSource.Source);
                        strCmd.Parameters.Add("@Fee", oSource.oSource.Fee);
                        strCmd.Parameters.Add("@Processing", oSource.oSource.Processing);
                        strCmd.Parameters.Add("@Currency", oSource.oSource.Currency);
                        strCmd.Parameters.Add("@Reserve1", oSource.oSource.Reserve1);
                        strCmd.Parameters.Add("@Reserve2", oSource.oSource.Reserve2);
                        strCmd.Parameters.Add("@Reserve3", oSource.oSource.Reserve3);
                        strCmd.Parameters.Add("@Reserve4", oSource.oSource.Reserve4);
                        strCmd.Parameters.Add("@Reserve5", oSource.oSource.Reserve5);
                        strCmd.Parameters.Add("@Reserve6", oSource.oSource.Reserve6);
                        strCmd.Parameters.Add("@Reserve7", oSource.oSource.Reserve7);
                        strCmd.Parameters.Add("@DeptName", oSource.oSource.DeptName);

                        strCmd.ExecuteNonQuery();
                        oRetBool.Result = true;
                        oRetBool.MSG_USER = "Source Updated successfully";
                    }
                }
            }
            catch (Exception Ex)
            {
                // An exception after the insert or update succeeded can still leave Result true,
                // because Result is set right after the command runs.
                oLogMsg.logMsg("ADD_ADM_DEPT_SOURCE: " + Ex.Message.ToString(), LogItemSeverity.ERROR);

            }
            return oRetBool;
        }
        #endregion

        #region Get_DEPT_SOURCE
        /// <summary>
        /// Reads deposit sources from tbl_Dept_Source without a session check, a creator filter or
        /// decryption. Reserve1 is the only input used, as an optional DeptID filter.
        /// </summary>
        public TRX_DEPT_SOURCE_GET_ALL GET_DEPT_SOURCE(TRX_IN_PARAM oParam)
        {
            TRX_DEPT_SOURCE_GET_ALL oRet = new TRX_DEPT_SOURCE_GET_ALL();
            oRet.lstGet = new List<TRX_DEPT_SOURCE_GET>();
            try
            {
                if (oParam == null)
                    return oRet;
                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                int SourceId = Convert.ToInt32(oParam.Reserve1);

                // A SourceId of 0 or less counts every row in the table.
                string sSql = "Select count(*) from tbl_Dept_Source with (nolock) ";

                if (SourceId > 0)
                    sSql += " where [DeptID] = @SourceId";

                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    // @SourceId is added even when the count text has no WHERE clause.
                    cmd.Parameters.Add("@SourceId", SourceId);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                oRet.Count = Convert.ToInt32(reader.GetValue(0));
                            }
                        }

                    }
                }

                // These are the first 14 columns of the v2 query. BaseCurr and ExchRate are not
                // selected, so they stay at their defaults in each result.
                sSql = "Select [DeptID], [Type], [Fee], [Processing], [Currency], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [CreatedOn], DeptName from tbl_Dept_Source with (nolock) ";
                if (SourceId > 0)
                    sSql += " where [DeptID] = @SourceId";

                using (SqlCommand cmd = new SqlCommand(sSql, oConnection))
                {
                    if (SourceId > 0)
                        cmd.Parameters.Add("@SourceId", SourceId);

                    using (SqlDataReader reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            if (!reader.IsDBNull(0))
                            {
                                TRX_DEPT_SOURCE_GET g_Dept = new TRX_DEPT_SOURCE_GET();
                                g_Dept.oSource = new TRX_DEPT_SOURCE();
                                g_Dept.Tm = new TIMESTAMP_INFO();
                                g_Dept.BankID = Convert.ToInt32(reader.GetValue(0));
                                g_Dept.oSource.Source = (CMT_DEPT_SOURCE)Convert.ToInt32(reader.GetValue(1));
                                g_Dept.oSource.Fee = Convert.ToDouble(reader.GetValue(2)); 
                                g_Dept.oSource.Processing= Convert.ToString(reader.GetValue(3));
                                g_Dept.oSource.Currency = Convert.ToString(reader.GetValue(4));
                                // Reserve1 to Reserve7 are returned exactly as stored, with no
                                // marker check, so every non-NULL DeptID row reaches lstGet.
                                g_Dept.oSource.Reserve1 = Convert.ToString(reader.GetValue(5));
                                g_Dept.oSource.Reserve2 = Convert.ToString(reader.GetValue(6));
                                g_Dept.oSource.Reserve3 = Convert.ToString(reader.GetValue(7));
                                g_Dept.oSource.Reserve4 = Convert.ToString(reader.GetValue(8));
                                g_Dept.oSource.Reserve5 = Convert.ToString(reader.GetValue(9));
                                g_Dept.oSource.Reserve6 = Convert.ToString(reader.GetValue(10));
                                g_Dept.oSource.Reserve7 = Convert.ToString(reader.GetValue(11));
                                // A NULL CreatedOn throws here. The rows read before it are
                                // returned with the full Count.
                                g_Dept.Tm.Tm_Str = Convert.ToDateTime(reader.GetValue(12)).ToString("yyyy-MM-dd HH:mm:ss");
                                g_Dept.oSource.DeptName = Convert.ToString(reader.GetValue(13));
                                oRet.lstGet.Add(g_Dept);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // The log prefix here matches the one GET_DEPT_SOURCE_v2 uses.
                oLogMsg.logMsg("GET_DEPT_SOURCE: " + Ex.Message.ToString(), LogItemSeverity.ERROR);

            }
            return oRet;
        }
        #endregion
    }
}
