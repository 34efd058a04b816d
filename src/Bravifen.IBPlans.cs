/*
 * Provides the partial class's IB-plan operations: account leverage changes, referral lists and
 * charts, sharing and commission plans, admin sharing plans, user bank pass-throughs and
 * deposit-source creation. Most methods share one shape: they return a default result on null
 * input and reopen the shared oConnection through InitializeDB when it is not Open. When
 * oAuthenticate is ENABLE, they also resolve the session Key through oAuthenticateObj and compare
 * its Login with an id carried in the request. Requests that pass go to oCommissionLib,
 * CHANGE_ACCOUNT_LEVERAGE_IN or oUserKYC. In the try-wrapped methods, rejections and exceptions
 * are written to oLogMsg and the default result is returned, so those exceptions never reach the
 * caller. ADD_ADM_DEPT_SOURCE_v2 runs its own SQL, with an OTP gate, a duplicate lookup,
 * encryption of reserve fields, an in-memory cache insert and a notification mail.
 */
using StructCRMLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using res = StructNxLib;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// This function update account leverage
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_ACCOUNT_LEVERAGE_ADM(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oRetAns = new StructNxLib.Ret_BOOL();

            try
            {
                // Failure is the default: every early return and the catch below leave Result
                // false, and only CHANGE_ACCOUNT_LEVERAGE_IN can replace it.
                oRetAns.Result = false;
                if (oParam == null)
                    return oRetAns;

                // oConnection is shared by the whole partial class, so it is reopened here before
                // any downstream call that may use it; the same guard opens most methods below.
                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();



                // Reserve1 carries the account login and Reserve2 the new leverage, both parsed
                // before the session check. A null string converts to 0, while an empty or
                // non-numeric one throws FormatException, which the catch logs, leaving a false
                // result.
                long InMT5_Login = Convert.ToInt64(oParam.Reserve1);
                int InLeverage = Convert.ToInt32(oParam.Reserve2);               

                // The session check runs only when authentication is switched on; with it off, any
                // well-formed request reaches the leverage change.
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    // Reserve3 names the acting executive and must equal the session Login, and a
                    // Login of 0 is rejected even when Reserve3 is also 0. For example, Reserve3
                    // "7" passes only when the Key resolves to Login 7.
                    int iExecID = Convert.ToInt32(oParam.Reserve3);
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("CHANGE_ACCOUNT_LEVERAGE_ADM: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }

                // Whatever CHANGE_ACCOUNT_LEVERAGE_IN returns, including its message fields, is
                // passed back unchanged.
                oRetAns = CHANGE_ACCOUNT_LEVERAGE_IN(InMT5_Login, InLeverage);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("CHANGE_ACCOUNT_LEVERAGE_ADM " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }

            return oRetAns;
        }

       


        /// <summary>
        /// Returns referral rows for either an executive or a single profile, chosen by whether
        /// Reserve2 holds a positive id; the list comes from oCommissionLib as is.
        /// </summary>
        public List<IBNx_REFERAL_GET> GET_IBNx_REFERAL(TRX_IN_PARAM oParam)
        {
            List<IBNx_REFERAL_GET> lstRef = new List<IBNx_REFERAL_GET>();
            try
            {
                if (oParam == null)
                    return lstRef;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                // Reserve2 selects the caller type: null or empty leaves 0, which means the
                // profile path below; a non-numeric value throws, and the empty list is returned.
                int iExecId = 0;
                if (oParam.Reserve2 != null)
                {
                    if (oParam.Reserve2.Length > 0)
                        iExecId = Convert.ToInt32(oParam.Reserve2);
                }

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Admin path, for example Reserve2 "15": the session must resolve to Login 15,
                    // and 15 must be a known executive. Profile path, for example empty Reserve2
                    // and Reserve1 "42": the session Login must be 42.
                    if (iExecId > 0)
                    {
                        if (iExecId != oRetAuthenticate.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(iExecId))
                        {
                            oLogMsg.logMsg("GET_IBNx_REFERAL: Admin acess invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                            return lstRef;
                        }
                    }
                    else
                    {
                        // Reserve1 is parsed only on the profile path, so its format matters only
                        // when Reserve2 gives no executive id.
                        int iProfileId = Convert.ToInt32(oParam.Reserve1);
                        if (iProfileId != oRetAuthenticate.Login)
                        {
                            oLogMsg.logMsg("GET_IBNx_REFERAL: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                            return lstRef;
                        }
                    }
                }

                // oParam is forwarded whole, so the library reads Reserve1 and Reserve2 itself;
                // with authentication off, neither id is compared with a session first.
                lstRef = oCommissionLib.GET_IBNx_REFERAL(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_REFERAL " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstRef;
        }

        /// <summary>
        /// Unlike the _v2 form, this method neither validates a session nor opens the connection,
        /// and it has no try/catch, so exceptions from the library reach the caller.
        /// </summary>
        public StructCRMLib.IBNx_REFERAL_ADM_GET_ALL GET_ADM_IBNx_REFERAL()
        {
            // The parameter object is created with no fields set, so the library receives no
            // session key or filter values.
            StructCRMLib.TRX_IN_PARAM oParam = new StructCRMLib.TRX_IN_PARAM();

            return oCommissionLib.GET_ADM_IBNx_REFERAL(oParam);
        }

        /// <summary>
        /// Returns the admin referral list filtered by partner. There is no null check, so a null
        /// oParam throws on first member access; the catch logs it and the empty result is
        /// returned.
        /// </summary>
        public StructCRMLib.IBNx_REFERAL_ADM_GET_ALL GET_ADM_IBNx_REFERAL_v2(TRX_IN_PARAM oParam)
        {
            StructCRMLib.IBNx_REFERAL_ADM_GET_ALL oReferalsAll = new StructCRMLib.IBNx_REFERAL_ADM_GET_ALL();
            try
            {
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Here the session alone decides: its Login must be non-zero and must be a
                    // known executive, and no id from the request is compared.
                    if (oRetAuthenticate.Login == 0 || !oExecutiveLib.VALIDATE_EXEC_EXIST(oRetAuthenticate.Login))
                    {
                        oLogMsg.logMsg("GET_ADM_IBNx_REFERAL_v2: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oReferalsAll;
                    }
                }

                // Reserve1 holds the partner id; null or empty leaves 0, which is still passed to
                // GET_PROFILES_BY_PARTNER.
                string strProfiles = "";
                int iPartnerId = 0;
                if (oParam.Reserve1 != null)
                {
                    if (oParam.Reserve1.Length > 0)
                        iPartnerId = Convert.ToInt32(oParam.Reserve1);
                }
                strProfiles = GET_PROFILES_BY_PARTNER(iPartnerId);
                // The profile list overwrites Reserve2 on the caller's own object, so the caller
                // sees the changed value afterwards, and anything it put in Reserve2 is not sent.
                oParam.Reserve2 = strProfiles;
                oReferalsAll = oCommissionLib.GET_ADM_IBNx_REFERAL(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_ADM_IBNx_REFERAL_v2 " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oReferalsAll;
        }

        public StructCRMLib.IBNx_SHARING_PLAN_GET GET_IBNx_SHARING_PLAN(TRX_IN_PARAM oParam)
        {
            StructCRMLib.IBNx_SHARING_PLAN_GET oShare = new StructCRMLib.IBNx_SHARING_PLAN_GET();
            try
            {
                if (oParam == null)
                    return oShare;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    // Reserve2 is the executive id compared with the session Login; it is parsed
                    // inside the enabled block, so with authentication off its format is never
                    // checked at this layer.
                    int iExecID = Convert.ToInt32(oParam.Reserve2);
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login)
                    {
                        oLogMsg.logMsg("GET_IBNx_SHARING_PLAN: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oShare;
                    }
                }

                // The full oParam is forwarded to the library for the plan lookup.
                oShare = oCommissionLib.GET_IBNx_SHARING_PLAN(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_SHARING_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            // An empty IBNx_SHARING_PLAN_GET, not null, is returned on every rejection or error,
            // so the return value alone does not tell a rejection apart from an empty plan.
            return oShare;
        }


        public List<IBNx_SHARING_PLAN> GET_IBNx_SHARING_PLAN_BY_CATEGORY(TRX_IN_PARAM oParam)
        {
            List<IBNx_SHARING_PLAN> lstshare = new List<IBNx_SHARING_PLAN>();
            try
            {
                if (oParam == null)
                    return lstshare;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                // Unlike GET_IBNx_SHARING_PLAN, the executive id comes from Reserve1 and is parsed
                // before the authentication switch, so a malformed Reserve1 fails the call even
                // when authentication is off.
                int iExecID = Convert.ToInt32(oParam.Reserve1);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login)
                    {
                        oLogMsg.logMsg("GET_IBNx_SHARING_PLAN_BY_CATEGORY: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return lstshare;
                    }
                }

                lstshare = oCommissionLib.GET_IBNx_SHARING_PLAN_BY_CATEGORY(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_SHARING_PLAN_BY_CATEGORY " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstshare;
        }



        public StructNxLib.Ret_BOOL DEL_IBNx_SHARING_PLAN(TRX_IN_PARAM oParam)
        {            
            StructNxLib.Ret_BOOL oRetAns = new StructNxLib.Ret_BOOL();
            try
            {
                oRetAns.Result = false;
                if (oParam == null)
                    return oRetAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                // Reserve2 must parse even with authentication off, because the conversion happens
                // before the switch; a bad value ends in the catch with Result false.
                int iExecID = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    // Both conditions are needed: the id match ties the request to the session,
                    // and the Login of 0 test rejects an unresolved session even when Reserve2 is
                    // 0 or null.
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("DEL_IBNx_SHARING_PLAN: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }

                // The delete is delegated with the whole oParam, and its Ret_BOOL, including any
                // message text, is returned as is.
                oRetAns = oCommissionLib.DEL_IBNx_SHARING_PLAN(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_IBNx_SHARING_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRetAns;
        }



        public StructNxLib.Ret_BOOL ADD_IBNx_SHARING_PLAN(IBNx_SHARING_PLAN_ADD oSharingAdd)
        {
            StructNxLib.Ret_BOOL oRetAns = new StructNxLib.Ret_BOOL();
            try
            {
                oRetAns.Result = false;
                if (oSharingAdd == null)
                    return oRetAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    // For add requests, the acting executive is the record's own CreatedBy, so the
                    // creator stored with the plan must be the session's Login.
                    int iExecID = oSharingAdd.CreatedBy;
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oSharingAdd.Key);
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("ADD_IBNx_SHARING_PLAN: Invalid sesson #" + oSharingAdd.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }

                oRetAns = oCommissionLib.ADD_IBNx_SHARING_PLAN(oSharingAdd);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_IBNx_SHARING_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRetAns;
        }


        public StructNxLib.Ret_BOOL ADD_IBNx_COMMISSION_PLAN(IBNx_COMISSION_ADD_GET oCommissionAdd)
        {
            StructNxLib.Ret_BOOL oRetAns = new StructNxLib.Ret_BOOL();
            try
            {
                oRetAns.Result = false;
                if (oCommissionAdd == null)
                    return oRetAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    // This is the same creator check as ADD_IBNx_SHARING_PLAN: CreatedBy must
                    // equal a non-zero session Login before the plan is written.
                    int iExecID = oCommissionAdd.CreatedBy;
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oCommissionAdd.Key);
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("ADD_IBNx_COMMISSION_PLAN: Invalid sesson #" + oCommissionAdd.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }

                oRetAns = oCommissionLib.ADD_IBNx_COMMISSION_PLAN(oCommissionAdd);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_IBNx_COMMISSION_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRetAns;
        }



        public List<IBNx_COMISSION_ADD_GET> GET_IBNx_COMMISSION_PLAN(TRX_IN_PARAM oParam)
        {
            List<IBNx_COMISSION_ADD_GET> lstComp = new List<IBNx_COMISSION_ADD_GET>();
            try
            {
                if (oParam == null)
                    return lstComp;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    // Only the id match is tested here; on any mismatch or error the list is
                    // returned empty rather than null.
                    int iExecID = Convert.ToInt32(oParam.Reserve2);
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login)
                    {
                        oLogMsg.logMsg("GET_IBNx_COMMISSION_PLAN: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return lstComp;
                    }
                }

                lstComp = oCommissionLib.GET_IBNx_COMMISSION_PLAN(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_COMMISSION_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstComp;
        }



        /// <summary>
        /// This is the delete counterpart of ADD_IBNx_COMMISSION_PLAN; Reserve2 carries the
        /// executive id and is parsed only when authentication is on.
        /// </summary>
        public StructNxLib.Ret_BOOL DEL_IBNx_COMMISSION_PLAN(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oRetAns = new StructNxLib.Ret_BOOL();
            try
            {
                oRetAns.Result = false;
                if (oParam == null)
                    return oRetAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    int iExecID = Convert.ToInt32(oParam.Reserve2);
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("DEL_IBNx_COMMISSION_PLAN: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }

                oRetAns = oCommissionLib.DEL_IBNx_COMMISSION_PLAN(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_IBNx_COMMISSION_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRetAns;
        }



        /// <summary>
        /// Delegates to the library's UPDATE_IBNx_COMMISSION_PLAN_SET_DEF, guarded exactly like
        /// DEL_IBNx_COMMISSION_PLAN, with the executive id in Reserve2.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_IBNx_COMMISSION_PLAN_SET_DEF(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oRetAns = new StructNxLib.Ret_BOOL();
            try
            {
                oRetAns.Result = false;
                if (oParam == null)
                    return oRetAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    int iExecID = Convert.ToInt32(oParam.Reserve2);
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("UPDATE_IBNx_COMMISSION_PLAN_SET_DEF: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }

                oRetAns = oCommissionLib.UPDATE_IBNx_COMMISSION_PLAN_SET_DEF(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("UPDATE_IBNx_COMMISSION_PLAN_SET_DEF " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRetAns;
        }



        /// <summary>
        /// Returns chart data for either an executive or a profile, with the same two-path session
        /// rule as GET_IBNx_REFERAL, except that Reserve2 is read inside the authentication block,
        /// so with authentication off neither id is parsed here.
        /// </summary>
        public StructCRMLib.IB_REFERAL_CHART GET_VIEW_REFERAL_CHART(TRX_IN_PARAM oParam)
        {
            StructCRMLib.IB_REFERAL_CHART oChart = new StructCRMLib.IB_REFERAL_CHART();
            try
            {
                if (oParam == null)
                    return oChart;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);

                    int iExecID = 0;
                    if (oParam.Reserve2 != null)
                    {
                        if (oParam.Reserve2.Length > 0)
                            iExecID = Convert.ToInt32(oParam.Reserve2);
                    }
                    // A negative Reserve2 such as "-3" is not greater than 0, so it falls to the
                    // profile path, and Reserve1 is checked instead.
                    if (iExecID > 0)
                    {
                        if (iExecID != oRetAuthenticate.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(iExecID))
                        {
                            oLogMsg.logMsg("GET_VIEW_REFERAL_CHART: Admin access invalid sesson #" + oParam.Key + " "
                                                                                    + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                            return oChart;
                        }
                    }
                    else
                    {
                        int iProfileId = Convert.ToInt32(oParam.Reserve1);
                        if (iProfileId != oRetAuthenticate.Login)
                        {
                            oLogMsg.logMsg("GET_VIEW_REFERAL_CHART: Invalid sesson #" + oParam.Key + " "
                                                                                    + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                            return oChart;
                        }
                    }
                }

                oChart = oCommissionLib.GET_VIEW_REFERAL_CHART(oParam);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_VIEW_REFERAL_CHART " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oChart;
        }

       


        /// <summary>
        /// Returns Ret_INT rather than Ret_BOOL. A value of -1 marks null input, a rejected session
        /// or an exception; any other value comes from the library.
        /// </summary>
        public StructNxLib.Ret_INT ADD_IBNx_ADM_SHARING_PLAN(IBNx_ADM_SHARING_PLAN_ADD oSharingAdd)
        {
            StructNxLib.Ret_INT oRetAns = new StructNxLib.Ret_INT();
            try
            {
                oRetAns.Result = -1;
                if (oSharingAdd == null)
                    return oRetAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oSharingAdd.Key);
                    // CreatedBy on the request must equal the non-zero session Login, as in the
                    // other add methods.
                    if (oSharingAdd.CreatedBy != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("ADD_IBNx_ADM_SHARING_PLAN: Invalid sesson #" + oSharingAdd.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }
                oRetAns = oCommissionLib.ADD_IBNx_ADM_SHARING_PLAN(oSharingAdd);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("ADD_IBNx_ADM_SHARING_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRetAns;
        }



        public List<IBNx_ADM_SHARING_PLAN_GET> GET_IBNx_ADM_SHARING_PLAN(TRX_IN_PARAM oParam)
        {
            List<IBNx_ADM_SHARING_PLAN_GET> lstshare = new List<IBNx_ADM_SHARING_PLAN_GET>();
            try
            {
                if (oParam == null)
                    return lstshare;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();
                // Reserve1 carries the executive id here and is parsed before the switch; the log
                // line below records it next to the session Login, so both sides of a mismatch are
                // visible.
                int iExecID = Convert.ToInt32(oParam.Reserve1);

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("GET_IBNx_ADM_SHARING_PLAN: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString() + "," + iExecID.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return lstshare;
                    }
                }

                // The library call takes no filter, so every admin sharing plan it returns is
                // passed back; oParam is used only for the session check.
                lstshare = oCommissionLib.GET_IBNx_ADM_SHARING_PLAN();
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_IBNx_ADM_SHARING_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return lstshare;
        }

        public StructNxLib.Ret_BOOL DEL_IBNx_ADM_SHARING_PLAN(TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oRetAns = new StructNxLib.Ret_BOOL();
            try
            {
                oRetAns.Result = false;
                if (oParam == null)
                    return oRetAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();
                // Reserve1 is the plan id to delete and Reserve2 the executive id; both are parsed
                // before authentication, so a malformed value in either fails the call whatever
                // the switch says.
                int iShareID = Convert.ToInt32(oParam.Reserve1);
                int iExecID = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
                    if (iExecID != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("DEL_IBNx_ADM_SHARING_PLAN: Invalid sesson #" + oParam.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oRetAns;
                    }
                }

                // Only the parsed share id reaches the library, not oParam.
                oRetAns = oCommissionLib.DEL_IBNx_ADM_SHARING_PLAN(iShareID);
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("DEL_IBNx_ADM_SHARING_PLAN " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            return oRetAns;
        }


        /// <summary>
        /// This is a plain pass-through to oUserKYC, with no null check, connection guard, session
        /// check or exception handling at this layer.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_USER_BANK(res.KYC_BANK_INFO oUserBank)
        {
            return oUserKYC.ADD_USER_BANK(oUserBank);
        }

        /// <summary>
        /// This is also a direct pass-through: key and Profile go to oUserKYC unchanged, and its
        /// result is returned as is.
        /// </summary>
        public res.KYC_BANK_INFO GET_USER_BANK(string key, int Profile)
        {
            return oUserKYC.GET_USER_BANK(key, Profile);
        }


        /// <summary>
        /// Adds a deposit source after four gates, in order: a session match on CreatedBy, a
        /// non-empty OTP code, OTP validation and executive existence. It then inserts only when no
        /// row with the same Type and DeptName exists, caches the new row and mails support. A
        /// duplicate returns Result false with no MSG_USER set.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_ADM_DEPT_SOURCE_v2(TRX_DEPT_SOURCE_ADD oSource)
        {
            StructNxLib.Ret_BOOL oAns = new StructNxLib.Ret_BOOL();
            try
            {

                oAns.Result = false;
                if (oSource == null)
                    return oAns;

                if (oConnection.State != System.Data.ConnectionState.Open)
                    InitializeDB();


                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE)
                {
                    AuthenticationAPI.SESSION_RET oRetAuthenticate = oAuthenticateObj.VALIDATE_USER_SESSION(oSource.Key);
                    if (oSource.CreatedBy != oRetAuthenticate.Login || oRetAuthenticate.Login == 0)
                    {
                        oLogMsg.logMsg("ADD_ADM_DEPT_SOURCE_v2: Invalid sesson #" + oSource.Key + " " + oRetAuthenticate.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
                        return oAns;
                    }
                }

                // CODE must be non-null and non-empty; either failing case returns false with no
                // message, before the OTP service is called.
                if (oSource.CODE != null)
                {
                    if (oSource.CODE.Length <= 0)
                        return oAns;
                }
                else
                    return oAns;

                // The OTP is validated with CreatedBy as the profile, under the PAYMENT source and
                // the NON_CRITICAL type.
                StructNxLib.TDK_VALIDATE_OTP oOtp = new StructNxLib.TDK_VALIDATE_OTP();
                oOtp.ProfileId = oSource.CreatedBy;
                oOtp.Source = StructNxLib.TDK_OTP_SOURCE.PAYMENT;
                oOtp.Code = oSource.CODE;
                oOtp.Type = StructNxLib.TDK_OTP_TYPE.NON_CRITICAL;

                StructNxLib.Ret_BOOL oValid = oVerificationAPI.VALIDATE_OTP_v3(oOtp);
                if (oValid.Result == false)
                {
                    oAns.MSG_USER = "Invalid OTP to add/update deposit source ";
                    oLogMsg.logMsg("ADD_ADM_DEPT_SOURCE_v2: " + oAns.MSG_USER, StructNxLib.LogItemSeverity.ERROR);
                    return oAns;
                }
                // This check runs even when authentication is off, so it is the check that always
                // confirms CreatedBy names a known executive.
                if (!oExecutiveLib.VALIDATE_EXEC_EXIST(oSource.CreatedBy))
                {
                    oAns.MSG_USER = "Invalid execution id";
                    oLogMsg.logMsg("ADD_ADM_DEPT_SOURCE_v2: " + oAns.MSG_USER, StructNxLib.LogItemSeverity.ERROR);
                    return oAns;
                }

                // IPAddr is optional and appears only in the notification mail; null becomes an
                // empty string.
                string strIPAddr = "";
                if (oSource.IPAddr != null)
                    strIPAddr = oSource.IPAddr;
                // Counts existing rows with the same Type and DeptName; the NOLOCK hint means the
                // read takes no shared locks, and the count decides whether the insert below runs.
                int iCntSource = 0;
                string strSql = "Select count(*) from tbl_Dept_Source_v2 with (nolock) where [Type] = @Source and [DeptName] = @DeptName";
                using (SqlCommand cmdCheck = new SqlCommand(strSql, oConnection))
                {
                    cmdCheck.Parameters.Add("@Source", oSource.oSource.Source);
                    cmdCheck.Parameters.Add("@DeptName", oSource.oSource.DeptName);
                    using (SqlDataReader Rdr = cmdCheck.ExecuteReader())
                    {
                        // A bare count query returns one row, but the reader is still guarded
                        // against no row or DBNull, either of which leaves iCntSource at 0.
                        if (Rdr.Read())
                        {
                            if (!Rdr.IsDBNull(0))
                            {
                                iCntSource = Convert.ToInt32(Rdr.GetValue(0));
                            }
                        }
                    }
                }

                // A single UTC timestamp feeds both the CreatedOn column and the [#CHANGE_TM] mail
                // field, so the two values match.
                DateTime dtNow = System.DateTime.Now.ToUniversalTime();
                // Only a count of 0 inserts; for an existing source, the method falls through with
                // Result false, and nothing is written, cached or mailed.
                if (iCntSource <= 0)
                {
                    string strSqlInsert = "Insert into tbl_Dept_Source_v2 ([Type], [Fee], [Processing], [Currency], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [CreatedOn], DeptName, [BaseCurr], [ExchRate], Createdby)";
                    // SELECT @@IDENTITY makes ExecuteScalar return the new row's identity value,
                    // which becomes the BankID of the cache entry.
                    strSqlInsert += " values(@Source,@Fee,@Processing,@Currency,@Reserve1, @Reserve2,@Reserve3,@Reserve4,@Reserve5,@Reserve6,@Reserve7,@dateTime, @DeptName, @BaseCurr, @ExchRate, @Createdby); SELECT @@IDENTITY as UserId ";
                    // Reserve1 and Reserve2 each get a different fixed suffix before encryption
                    // through oGenerateRef; null or empty inputs are stored as an empty string and
                    // not encrypted.
                    string strReserve1 = "";
                    if (oSource.oSource.Reserve1 != null)
                    {
                        if (oSource.oSource.Reserve1.Length > 0)
                        {
                            strReserve1 = oSource.oSource.Reserve1 + "^QUITO";
                            strReserve1 = oGenerateRef.Encrypt(strReserve1);
                        }
                    }
                    string strReserve2 = "";
                    if (oSource.oSource.Reserve2 != null)
                    {
                        if (oSource.oSource.Reserve2.Length > 0)
                        {
                            strReserve2 = oSource.oSource.Reserve2 + "^YU893";
                            strReserve2 = oGenerateRef.Encrypt(strReserve2);
                        }
                    }
                    // Reserve3 to Reserve5 are encrypted as given, without a suffix, while
                    // Reserve6 and Reserve7 are stored in plain form below.
                    string strReserve3 = "";
                    if (oSource.oSource.Reserve3 != null)
                    {
                        if (oSource.oSource.Reserve3.Length > 0)
                            strReserve3 = oGenerateRef.Encrypt(oSource.oSource.Reserve3);
                    }
                    string strReserve4 = "";
                    if (oSource.oSource.Reserve4 != null)
                    {
                        if (oSource.oSource.Reserve4.Length > 0)
                            strReserve4 = oGenerateRef.Encrypt(oSource.oSource.Reserve4);
                    }
                    string strReserve5 = "";
                    if (oSource.oSource.Reserve5 != null)
                    {
                        if (oSource.oSource.Reserve5.Length > 0)
                            strReserve5 = oGenerateRef.Encrypt(oSource.oSource.Reserve5);
                    }

                    using (SqlCommand myCommand = new SqlCommand(strSqlInsert, oConnection))
                    {
                        myCommand.Parameters.Add("@Source", oSource.oSource.Source);
                        myCommand.Parameters.Add("@Fee", oSource.oSource.Fee);
                        myCommand.Parameters.Add("@Processing", oSource.oSource.Processing);
                        myCommand.Parameters.Add("@Currency", oSource.oSource.Currency);
                        myCommand.Parameters.Add("@Reserve1", strReserve1);
                        myCommand.Parameters.Add("@Reserve2", strReserve2);
                        myCommand.Parameters.Add("@Reserve3", strReserve3);
                        myCommand.Parameters.Add("@Reserve4", strReserve4);
                        myCommand.Parameters.Add("@Reserve5", strReserve5);
                        // The ?? operator turns a null Reserve6 or Reserve7 into an empty string,
                        // the same empty value the encrypted reserves store when blank.
                        myCommand.Parameters.Add("@Reserve6", oSource.oSource.Reserve6 ?? "");
                        myCommand.Parameters.Add("@Reserve7", oSource.oSource.Reserve7 ?? "");
                        myCommand.Parameters.Add("@dateTime", dtNow);
                        myCommand.Parameters.Add("@DeptName", oSource.oSource.DeptName);
                        myCommand.Parameters.Add("@BaseCurr", oSource.oSource.BaseCurr);
                        myCommand.Parameters.Add("@ExchRate", oSource.oSource.ExchRate);

                        // The executive's type and name are joined with a pipe, so a type X and
                        // name Y give "X|Y" for the mail's [#CREATED_BY] field; the database
                        // column receives the numeric CreatedBy.
                        StructNxLib.EXEC_INFO_SNAP oRefExec = oExecutiveLib.GET_EXEC_INFO_BY_ID(oSource.CreatedBy);
                        string strCreatedBy = oRefExec.oType.ToString() + "|" + oRefExec.Name;
                        myCommand.Parameters.Add("@Createdby", oSource.CreatedBy);

                        // Result is set true right after the insert, so if the cache add or the
                        // mail below throws, the catch logs it, but the method still reports
                        // success for a row that now exists.
                        object oResult = myCommand.ExecuteScalar();
                        oAns.Result = true;
                        oAns.MSG_USER = "Source Added successfully";

                        StructCRMLib.TRX_DEPT_SOURCE_GET oNewDeptSrc = new StructCRMLib.TRX_DEPT_SOURCE_GET();
                        // @@IDENTITY comes back as a decimal, and Convert.ToInt32 narrows it to
                        // the integer BankID.
                        oNewDeptSrc.BankID = Convert.ToInt32(oResult);
                        oNewDeptSrc.oSource = oSource.oSource;
                        // ht_Dept_Info is a shared in-memory cache keyed by BankID, and the
                        // Contains test avoids the ArgumentException Hashtable.Add throws on a
                        // duplicate key. The cached entry holds the caller's oSource object as
                        // received.
                        if (!ht_Dept_Info.Contains(oNewDeptSrc.BankID))
                            ht_Dept_Info.Add(oNewDeptSrc.BankID, oNewDeptSrc);                       

                        StructNxLib.MAILER_PARAM oSrcMailParam = new StructNxLib.MAILER_PARAM();
                        // The placeholder keys handed to the mailer carry the caller's reserve
                        // values as received, not the encrypted forms written to the table.
                        Hashtable htTemplate = new Hashtable();
                        htTemplate.Add("[#SOURCE]", oSource.oSource.Source.ToString());
                        htTemplate.Add("[#FEE]", oSource.oSource.Fee);
                        htTemplate.Add("[#CURRENCY]", oSource.oSource.Currency);
                        htTemplate.Add("[#BASE_CURR]", oSource.oSource.BaseCurr);
                        htTemplate.Add("[#EXCH_RATE]", oSource.oSource.ExchRate);
                        htTemplate.Add("[#RESERVE1]", oSource.oSource.Reserve1);
                        htTemplate.Add("[#RESERVE2]", oSource.oSource.Reserve2);
                        htTemplate.Add("[#RESERVE3]", oSource.oSource.Reserve3);
                        htTemplate.Add("[#RESERVE4]", oSource.oSource.Reserve4);
                        htTemplate.Add("[#RESERVE5]", oSource.oSource.Reserve5);
                        htTemplate.Add("[#RESERVE6]", oSource.oSource.Reserve6);
                        htTemplate.Add("[#RESERVE7]", oSource.oSource.Reserve7);
                        htTemplate.Add("[#CHANGE_TM]", dtNow.ToString("yyyy-MM-dd HH:mm:ss"));
                        htTemplate.Add("[#CREATED_BY]", strCreatedBy);
                        htTemplate.Add("[#IP_ADDR]", strIPAddr);
                        htTemplate.Add("[#DEPT_NAME]", oSource.oSource.DeptName);
                        oSrcMailParam.lstTo = new List<string>();
                        oSrcMailParam.lstCc = new List<string>();
                        oSrcMailParam.lstBcc = new List<string>();
                        // The only recipient is the broker support address, and the Cc and Bcc
                        // lists are left empty.
                        oSrcMailParam.lstTo.Add(oBrok.Support_Email);               
                            
                        oSrcMailParam.htTemplate = htTemplate;
                        oSrcMailParam.MailType = "DEPT_SRC_ADD";
                        // MailType names this mail DEPT_SRC_ADD, and Dealer is fixed at 1001 for
                        // it.
                        oSrcMailParam.Dealer = 1001;

                        oMailer.MAKE_EMAIL(oSrcMailParam);
                        oLogMsg.logMsg("ADD_ADM_DEPT_SOURCE_v2: New deposit source been added " + oSource.oSource.DeptName, StructNxLib.LogItemSeverity.INFORMATION);
                    }
                }
            }
            catch (Exception ex)
            {
                // This log label lacks the _v2 suffix used elsewhere in the method, so search for
                // "ADD_ADM_DEPT_SOURCE:" when tracing its exceptions.
                oLogMsg.logMsg("ADD_ADM_DEPT_SOURCE: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
            }
            // Result is false for every gate failure or duplicate, and true once the insert has
            // run, even if a later step threw.
            return oAns;
        }



    }
}
