/*
 * Provides user status, password, one-time-code, KYC and bonus-rule operations on the shared
 * Bravifen partial class. Most methods follow one pattern: return a default result on null input,
 * call InitializeDB when the shared oConnection is not open, and, when oAuthenticate is Enable,
 * resolve the caller's session with oAuthenticateObj.VALIDATE_USER_SESSION and compare its Login
 * with an id from the request, sometimes also requiring oExecutiveLib.VALIDATE_EXEC_EXIST. Some
 * methods then run parameterized SQL against tbl_Users or tbl_Rule_Bonus directly, while others
 * forward to oUserKYC or oVerificationAPI. Mails are sent by filling a MAILER_PARAM with
 * recipients, a token table and a MailType and passing it to oMailer.MAKE_EMAIL. Methods with a
 * try block log exceptions at Critical severity and return their default result instead of
 * rethrowing.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using StructNxLib;
using StructCRMLib;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Sets Status_Login and Status_KYC for the profile in oStatus.LoginID, but only after a
        /// count query confirms the row exists. When authentication is enabled, the caller must be
        /// an executive: CreatedBy must equal the session's Login and must pass
        /// VALIDATE_EXEC_EXIST.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_USER_STATUS(StructCRMLib.TRX_USER_STATUS oStatus)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            // Result starts false, so the null-input return, a failed session check, a missing
            // profile and the catch path all report failure.
            oRet_Bool.Result = false;
            try
            {
                if (oStatus == null)
                    return oRet_Bool;

                // Every command in this class runs on the shared oConnection, so it is reopened
                // first. Otherwise ExecuteReader on a closed connection would throw and the call
                // would end in the catch block.
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    // The returned session is only used for its Login value, which the request ids
                    // are compared against.
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oStatus.Key);
                    // Both conditions must hold. For example, with session Login 57 and CreatedBy
                    // 57, the call is still rejected if 57 is not a known executive. A CreatedBy
                    // of 58 is rejected even if 58 is an executive.
                    if (oStatus.CreatedBy != unTrustedSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(oStatus.CreatedBy))
                    {
                        this.oLogMsg.logMsg("UPDATE_USER_STATUS: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                int lngCount = 0;
                // The count is used only as an existence test for the profile before the update.
                string MySql = "Select count(*) from tbl_Users with (nolock) where ProfileID = @ProfileID ";
                SqlCommand cmd = new SqlCommand(MySql, oConnection);
                cmd.Parameters.Add("@ProfileID", oStatus.LoginID);
                SqlDataReader dr;
                // SqlConnection allows only one open reader by default, so this reader has to be
                // closed before cmd1 runs on the same connection.
                dr = cmd.ExecuteReader();
                if (dr.Read())
                    lngCount = Convert.ToInt32(dr.GetValue(0));
                dr.Close();
                // With no matching profile, nothing is written, Result stays false and MSG_USER is
                // left unset.
                if (lngCount > 0)
                {
                    MySql = "Update tbl_Users set [Status_Login] = @Status_Login , Status_KYC = @Status_KYC  where [ProfileId] = @ProfileID ";
                    SqlCommand cmd1 = new SqlCommand(MySql, oConnection);
                    // The enum fields are cast to int so each parameter carries the numeric enum
                    // value.
                    cmd1.Parameters.Add("@Status_Login", (int)oStatus.Status_Login);
                    cmd1.Parameters.Add("@Status_KYC", (int)oStatus.Status_KYC);
                    cmd1.Parameters.Add("@ProfileID", oStatus.LoginID);
                    cmd1.ExecuteNonQuery();
                    // Result becomes true once ExecuteNonQuery returns, without checking the
                    // affected-row count.
                    oRet_Bool.Result = true;
                    oRet_Bool.MSG_USER = "User status updated ";
                    this.oLogMsg.logMsg("UPDATE_USER_STATUS " + oRet_Bool.MSG_USER, StructNxLib.LogItemSeverity.Information);
                }
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged, and the caller receives Result false with
                // no MSG_USER.
                this.oLogMsg.logMsg("UPDATE_USER_STATUS: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);
            }
            return oRet_Bool;
        }
        /// <summary>
        /// Applies the same executive check and status update as UPDATE_USER_STATUS. Here the
        /// profile's Email column is the existence test instead of a count. After the update, a
        /// WITHOUT_VERIFY_SIGNUP mail carrying the user's first name, email and stored password is
        /// sent to that email.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_STATUS_WITHOUT_VERIFY(StructCRMLib.TRX_USER_STATUS oStatus)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                // Result is set inside the try, before the null check, so the early return still
                // reports false.
                oRet_Bool.Result = false;
                if (oStatus == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oStatus.Key);
                    if (oStatus.CreatedBy != unTrustedSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(oStatus.CreatedBy))
                    {
                        this.oLogMsg.logMsg("UPDATE_STATUS_WITHOUT_VERIFY: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                string strPass = "";
                string strEmail = "";
                string strName = "";
                // Columns are read by position: 0 is First, 1 is Email and 2 is Password. The
                // IsDBNull checks keep the empty-string defaults for NULL columns.
                string MySql = "Select [First],[Email],[Password] from tbl_Users with (nolock) where ProfileID = @ProfileID ";
                SqlCommand cmd = new SqlCommand(MySql, oConnection);
                cmd.Parameters.Add("@ProfileID", oStatus.LoginID);
                SqlDataReader dr;
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    if (!dr.IsDBNull(0))
                        strName = Convert.ToString(dr.GetValue(0));
                    if (!dr.IsDBNull(1))
                        strEmail = Convert.ToString(dr.GetValue(1));
                    if (!dr.IsDBNull(2))
                        strPass = Convert.ToString(dr.GetValue(2));
                }
                dr.Close();
                // An empty email means either no row was found or Email is NULL or empty. In those
                // cases the status is not updated, no mail is sent and Result stays false.
                if (strEmail.Length > 0)
                {
                    MySql = "Update tbl_Users set [Status_Login] = @Status_Login , Status_KYC = @Status_KYC  where [ProfileId] = @ProfileID ";
                    SqlCommand cmd1 = new SqlCommand(MySql, oConnection);
                    cmd1.Parameters.Add("@Status_Login", (int)oStatus.Status_Login);
                    cmd1.Parameters.Add("@Status_KYC", (int)oStatus.Status_KYC);
                    cmd1.Parameters.Add("@ProfileID", oStatus.LoginID);
                    cmd1.ExecuteNonQuery();

                    StructNxLib.MAILER_PARAM mailParam;
                    mailParam = new StructNxLib.MAILER_PARAM();
                    // The table maps bracketed tokens to the values for this mail, and its keys
                    // must match the tokens the mail type expects.
                    System.Collections.Hashtable htTemplate = new System.Collections.Hashtable();
                    htTemplate.Add("[#User_Name]", strName);
                    htTemplate.Add("[#Email]", strEmail);
                    htTemplate.Add("[#Pass]", strPass);

                    // Cc and Bcc are created as empty lists rather than left null. Only the user's
                    // email goes into To.
                    mailParam.lstTo = new System.Collections.Generic.List<string>();
                    mailParam.lstCc = new System.Collections.Generic.List<string>();
                    mailParam.lstBcc = new System.Collections.Generic.List<string>();

                    mailParam.lstTo.Add(strEmail);
                    mailParam.htTemplate = htTemplate;
                    mailParam.MailType = "WITHOUT_VERIFY_SIGNUP";
                    mailParam.Dealer = 1001;
                    // The status update is already written when MAKE_EMAIL runs. If the mailer
                    // throws, the new status stays in the table while the caller gets Result
                    // false.
                    this.oMailer.MAKE_EMAIL(mailParam);
                    oRet_Bool.Result = true;
                    oRet_Bool.MSG_USER = "User status updated ";
                }
            }
            catch (System.Exception ex)
            {
                // Failures in this method are logged under the UPDATE_USER_STATUS prefix, so log
                // searches must use that text.
                this.oLogMsg.logMsg("UPDATE_USER_STATUS: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);
            }
            return oRet_Bool;
        }
        /// <summary>
        /// Lets a user change their own password. When authentication is enabled, the session Login
        /// must equal LoginID. The stored password must equal OldPwd exactly before Password is
        /// overwritten with NewPwd.
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_USER_PASSWORD(StructCRMLib.TRX_USER_PWD oUserPwd)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oUserPwd == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oUserPwd.Key);
                    // There is no executive check here: only the owner of the profile passes.
                    if (oUserPwd.LoginID != unTrustedSession.Login)
                    {
                        this.oLogMsg.logMsg("CHANGE_USER_PASSWORD: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                int lngCount = 0;
                // Matching on both profile and password makes the count the old-password check.
                // For example, profile 42 with an OldPwd that differs from the stored value counts
                // 0 and returns "Invalid old password".
                string MySql = "Select count(*) from tbl_Users with (nolock) where [ProfileId] = @Profile and [Password] = @Password ";
                SqlCommand cmd = new SqlCommand(MySql, oConnection);
                cmd.Parameters.Add("@Profile", oUserPwd.LoginID);
                cmd.Parameters.Add("@Password", oUserPwd.OldPwd);
                SqlDataReader dr;
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    // A NULL count leaves lngCount at 0, which takes the invalid-password branch.
                    if (!dr.IsDBNull(0))
                        lngCount = Convert.ToInt32(dr.GetValue(0));
                }
                dr.Close();
                if (lngCount > 0)
                {
                    // Only the Password column changes, and the row is selected by the same
                    // LoginID used in the check.
                    MySql = "Update tbl_Users set [Password] = @Password where ProfileID = @Profile ";
                    SqlCommand cmd1 = new SqlCommand(MySql, oConnection);
                    cmd1.Parameters.Add("@Profile", oUserPwd.LoginID);
                    cmd1.Parameters.Add("@Password", oUserPwd.NewPwd);
                    cmd1.ExecuteNonQuery();
                    oRet_Bool.Result = true;
                    oRet_Bool.MSG_USER = "Password changed successfully ";
                }
                else
                {
                    // Result stays false here, and MSG_USER tells the caller why.
                    oRet_Bool.MSG_USER = "Invalid old password";
                }
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("CHANGE_USER_PASSWORD: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);
            }
            return oRet_Bool;
        }
        /// <summary>
        /// Uses the same old-password check and update as CHANGE_USER_PASSWORD, but authorizes by
        /// CreatedBy. When authentication is enabled, CreatedBy must be positive and equal the
        /// session Login. No VALIDATE_EXEC_EXIST call is made here.
        /// </summary>
        public StructNxLib.Ret_BOOL CHANGE_USER_PASSWORD_ADM(StructCRMLib.TRX_USER_PWD oUserPwd)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oUserPwd == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oUserPwd.Key);
                    // A CreatedBy of zero or less is rejected outright, before any session
                    // comparison, and logged as an invalid admin id.
                    if (oUserPwd.CreatedBy > 0)
                    {
                        if (oUserPwd.CreatedBy != unTrustedSession.Login)
                        {
                            // Both rejection paths and the catch block log under the
                            // CHANGE_USER_PASSWORD prefix, the same as the non-admin method.
                            this.oLogMsg.logMsg("CHANGE_USER_PASSWORD: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                            return oRet_Bool;
                        }
                    }
                    else
                    {
                        this.oLogMsg.logMsg("CHANGE_USER_PASSWORD: Invalid admin id ", StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                int lngCount = 0;
                // The admin path still needs the user's current password in OldPwd; without it the
                // count is 0 and "Invalid old password" is returned.
                string MySql = "Select count(*) from tbl_Users with (nolock) where [ProfileId] = @Profile and [Password] = @Password ";
                SqlCommand cmd = new SqlCommand(MySql, oConnection);
                cmd.Parameters.Add("@Profile", oUserPwd.LoginID);
                cmd.Parameters.Add("@Password", oUserPwd.OldPwd);
                SqlDataReader dr;
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    if (!dr.IsDBNull(0))
                        lngCount = Convert.ToInt32(dr.GetValue(0));
                }
                dr.Close();
                if (lngCount > 0)
                {
                    MySql = "Update tbl_Users set [Password] = @Password where ProfileID = @Profile ";
                    SqlCommand cmd1 = new SqlCommand(MySql, oConnection);
                    cmd1.Parameters.Add("@Profile", oUserPwd.LoginID);
                    cmd1.Parameters.Add("@Password", oUserPwd.NewPwd);
                    cmd1.ExecuteNonQuery();
                    oRet_Bool.Result = true;
                    oRet_Bool.MSG_USER = "Password changed successfully ";
                }
                else
                {
                    oRet_Bool.MSG_USER = "Invalid old password";
                }
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("CHANGE_USER_PASSWORD: " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);
            }
            return oRet_Bool;
        }
        /// <summary>
        /// Generates a one-time code through oVerificationAPI and mails it, choosing the template
        /// from Source. It runs no session check. The profile's first name and email are read first
        /// to fill the mail.
        /// </summary>
        public StructNxLib.Ret_BOOL GENERATE_OTP(StructNxLib.TDK_GENERATE_OTP oGenerateOTP)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oGenerateOTP == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                string strEmail = "";
                string strPhone = "";
                string strName = "";
                // If no row matches ProfileId, the strings stay empty, and the empty email is
                // still added as the recipient below.
                string MySql = "Select [First],[Email],[Phone] from tbl_Users with (nolock) where ProfileID = @ProfileID ";
                SqlCommand cmd = new SqlCommand(MySql, oConnection);
                cmd.Parameters.Add("@ProfileID", oGenerateOTP.ProfileId);
                SqlDataReader dr;
                dr = cmd.ExecuteReader();
                if (dr.Read())
                {
                    if (!dr.IsDBNull(0))
                        strName = Convert.ToString(dr.GetValue(0));
                    if (!dr.IsDBNull(1))
                        strEmail = Convert.ToString(dr.GetValue(1));
                    if (!dr.IsDBNull(2))
                        strPhone = Convert.ToString(dr.GetValue(2));
                }
                dr.Close();
                // The code is generated whether or not the profile lookup found a row.
                StructNxLib.Ret_STRING otp_status = this.oVerificationAPI.GENERATE_OTP(oGenerateOTP);
                // A non-empty Result means a code was produced. If Result were null, reading
                // Length would throw and the call would end in the catch block with Result false.
                if (otp_status.Result.Length > 0)
                {
                    // For any Type other than Normal, the code is generated but nothing is mailed,
                    // and Result stays false.
                    if (oGenerateOTP.Type == StructNxLib.TDK_OTP_TYPE.Normal)
                    {
                        // The Source checks are separate ifs, but each compares the same value, so
                        // at most one mail is sent. A Source that matches none of them leaves
                        // Result false.
                        if (oGenerateOTP.Source == StructNxLib.TDK_OTP_SOURCE.Email)
                        {                           
                    StructNxLib.MAILER_PARAM mailParam;
                        mailParam = new StructNxLib.MAILER_PARAM();
                        System.Collections.Hashtable htTemplate = new System.Collections.Hashtable();
                        // The plain verification mail uses the USER_NAME and CODE tokens, while
                        // the withdraw templates below put the code under OTP instead.
                        htTemplate.Add("[#USER_NAME]", strName);
                        htTemplate.Add("[#CODE]", otp_status.Result);

                        mailParam.lstTo = new System.Collections.Generic.List<string>();
                        mailParam.lstCc = new System.Collections.Generic.List<string>();
                        mailParam.lstBcc = new System.Collections.Generic.List<string>();

                        mailParam.lstTo.Add(strEmail);
                        mailParam.htTemplate = htTemplate;
                        mailParam.MailType = "VERIFY_EMAIL_OTP";
                        mailParam.Dealer = 1001;
                        this.oMailer.MAKE_EMAIL(mailParam);
                    oRet_Bool.Result = true;
                    oRet_Bool.MSG_USER = "Email OTP Generated";
                        }
                        if (oGenerateOTP.Source == StructNxLib.TDK_OTP_SOURCE.Email_Withdraw_Template)
                        {
                        StructNxLib.MAILER_PARAM mailParam;
                        mailParam = new StructNxLib.MAILER_PARAM();
                        System.Collections.Hashtable htTemplate = new System.Collections.Hashtable();
                        htTemplate.Add("[#USER_NAME]", strName);
                        // Reserve1 and Reserve2 are passed straight through as the wallet and
                        // amount token values, with no conversion.
                        htTemplate.Add("[#WALLET_ID]", oGenerateOTP.Reserve1);
                        htTemplate.Add("[#AMOUNT]", oGenerateOTP.Reserve2);
                        htTemplate.Add("[#OTP]", otp_status.Result);

                        mailParam.lstTo = new System.Collections.Generic.List<string>();
                        mailParam.lstCc = new System.Collections.Generic.List<string>();
                        mailParam.lstBcc = new System.Collections.Generic.List<string>();

                        mailParam.lstTo.Add(strEmail);
                        mailParam.htTemplate = htTemplate;
                        mailParam.MailType = "VERIFY_WITHDRAW_EMAIL_OTP";
                        mailParam.Dealer = 1001;
                        this.oMailer.MAKE_EMAIL(mailParam);
                        oRet_Bool.Result = true;
                        oRet_Bool.MSG_USER = "Email OTP Generated";
                    }
                        if (oGenerateOTP.Source == StructNxLib.TDK_OTP_SOURCE.Email_Trading_Acc_Withdraw_Template)
                        {
                        StructNxLib.MAILER_PARAM mailParam;
                        mailParam = new StructNxLib.MAILER_PARAM();
                        System.Collections.Hashtable htTemplate = new System.Collections.Hashtable();
                        htTemplate.Add("[#USER_NAME]", strName);
                        // The token key is used exactly as written. Changing its spelling changes
                        // which token the mail carries.
                        htTemplate.Add("[#TRADNIG_ACC]", oGenerateOTP.Reserve1);
                        htTemplate.Add("[#AMOUNT]", oGenerateOTP.Reserve2);
                        htTemplate.Add("[#OTP]", otp_status.Result);
                        mailParam.lstTo = new System.Collections.Generic.List<string>();
                        mailParam.lstCc = new System.Collections.Generic.List<string>();
                        mailParam.lstBcc = new System.Collections.Generic.List<string>();
                        mailParam.lstTo.Add(strEmail);
                        mailParam.htTemplate = htTemplate;
                        mailParam.MailType = "VERIFY_ACCOUNT_WITHDRAW_EMAIL_OTP";
                        mailParam.Dealer = 1001;
                        this.oMailer.MAKE_EMAIL(mailParam);
                        oRet_Bool.Result = true;
                        oRet_Bool.MSG_USER = "Email OTP Generated";
                    }
                        // The gateway activation branch does not use the looked-up profile values.
                        if (oGenerateOTP.Source == StructNxLib.TDK_OTP_SOURCE.Gateway_Activation_Email)
                        {
                            StructNxLib.MAILER_PARAM mailParam;
                            mailParam = new StructNxLib.MAILER_PARAM();
                            System.Collections.Hashtable htTemplate = new System.Collections.Hashtable();
                            htTemplate.Add("[#OTP]", otp_status.Result);
                            htTemplate.Add("[#GATEWAY_NAME]", oGenerateOTP.Reserve1);
                            mailParam.lstTo = new System.Collections.Generic.List<string>();
                            mailParam.lstCc = new System.Collections.Generic.List<string>();
                            mailParam.lstBcc = new System.Collections.Generic.List<string>();
                            // This mail goes to oBrok.Support_Email instead of the user's address.
                            mailParam.lstTo.Add(oBrok.Support_Email);
                            mailParam.htTemplate = htTemplate;
                            mailParam.MailType = "VERIFY_GATEWAY_EMAIL_OTP";
                            mailParam.Dealer = 1001;
                            this.oMailer.MAKE_EMAIL(mailParam);
                            oRet_Bool.Result = true;
                            oRet_Bool.MSG_USER = "Email OTP Generated";
                        }
                    }
                }
                else
                {
                    // Result is set false again explicitly here, and the message reports that code
                    // generation failed.
                    oRet_Bool.Result = false;
                    oRet_Bool.MSG_USER = "Invalid OTP Generated";
                }
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("GENERATE_OTP " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);
            }
            return oRet_Bool;
        }
        /// <summary>
        /// An administrative variant with no profile lookup and no session check. Only the
        /// Gateway_Activation_Email source is mailed, to oBrok.Support_Email. For any other source
        /// the code is still generated, but Result stays false with no message.
        /// </summary>
        public StructNxLib.Ret_BOOL GENERATE_OTP_ADM(StructNxLib.TDK_GENERATE_OTP oGenerateOTP)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oGenerateOTP == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();


                // The request is passed unchanged to the verification API, which decides how the
                // code is created.
                StructNxLib.Ret_STRING otp_status = this.oVerificationAPI.GENERATE_OTP(oGenerateOTP);
                if (otp_status.Result.Length > 0)
                {
                    // Type is not checked here, unlike GENERATE_OTP, so a non-Normal gateway
                    // request is still mailed.
                    if (oGenerateOTP.Source == StructNxLib.TDK_OTP_SOURCE.Gateway_Activation_Email)
                    {
                        StructNxLib.MAILER_PARAM mailParam;
                        mailParam = new StructNxLib.MAILER_PARAM();
                        System.Collections.Hashtable htTemplate = new System.Collections.Hashtable();
                        htTemplate.Add("[#OTP]", otp_status.Result);
                        htTemplate.Add("[#GATEWAY_NAME]", oGenerateOTP.Reserve1);
                        mailParam.lstTo = new System.Collections.Generic.List<string>();
                        mailParam.lstCc = new System.Collections.Generic.List<string>();
                        mailParam.lstBcc = new System.Collections.Generic.List<string>();
                        mailParam.lstTo.Add(oBrok.Support_Email);
                        mailParam.htTemplate = htTemplate;
                        mailParam.MailType = "VERIFY_GATEWAY_EMAIL_OTP";
                        mailParam.Dealer = 1001;
                        this.oMailer.MAKE_EMAIL(mailParam);
                        oRet_Bool.Result = true;
                        oRet_Bool.MSG_USER = "Email OTP Generated";
                    }
                }
                else
                {
                    oRet_Bool.Result = false;
                    oRet_Bool.MSG_USER = "Invalid OTP Generated";
                }
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("GENERATE_OTP " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);
            }
            return oRet_Bool;
        }
        /// <summary>
        /// A direct pass-through: there is no null check, session check or exception handling here,
        /// so any such behavior comes from oVerificationAPI.
        /// </summary>
        public StructNxLib.Ret_BOOL VALIDATE_OTP(StructNxLib.TDK_VALIDATE_OTP oValidateOTP)
        {
            return this.oVerificationAPI.VALIDATE_OTP(oValidateOTP);
        }
        /// <summary>
        /// A pass-through that returns the verification API's string result unchanged.
        /// </summary>
        public StructNxLib.Ret_STRING SEND_OTP_BY_EMAIL(StructNxLib.TDK_GENERATE_OTP oGenerateOTP)
        {
            return this.oVerificationAPI.SEND_OTP_BY_EMAIL(oGenerateOTP);
        }
        /// <summary>
        /// Passes the key and profile straight to oVerificationAPI with no local checks.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_USER_VERIFY(string Key, int Profile)
        {
            return this.oVerificationAPI.UPDATE_USER_VERIFY(Key, Profile);
        }
        /// <summary>
        /// Same pass-through as UPDATE_USER_VERIFY, calling the API's v2 method.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_USER_VERIFY_v2(string Key, int Profile)
        {
            return this.oVerificationAPI.UPDATE_USER_VERIFY_v2(Key, Profile);
        }
        /// <summary>
        /// Updates a user's stage. The profile id comes from Reserve1 and the stage from Reserve2
        /// as strings. When authentication is enabled, the session Login must equal that profile
        /// id; the work is then done by oUserKYC.UPDATE_USER_STAGE.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_USER_STAGE(StructCRMLib.TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oParam == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                string strKey = oParam.Key;
                // Convert.ToInt32 turns a null string into 0 and throws on non-numeric text, which
                // ends in the catch block. For example, Reserve1 "42" and Reserve2 "3" give
                // profile 42 and stage 3.
                int ProfileId = Convert.ToInt32(oParam.Reserve1);
                int nStage = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(strKey);
                    // Both ids are logged at Information level before the comparison, so rejected
                    // attempts can be matched with this line.
                    this.oLogMsg.logMsg("UPDATE_USER_STAGE: " + ProfileId.ToString() + " : Session Login " + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Information);
                    if (ProfileId != unTrustedSession.Login)
                    {
                        this.oLogMsg.logMsg("UPDATE_USER_STAGE: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                // The delegate's result replaces the local one entirely, including Result and
                // MSG_USER.
                oRet_Bool = this.oUserKYC.UPDATE_USER_STAGE(strKey, ProfileId, nStage);
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("UPDATE_USER_STAGE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);

            }
            return oRet_Bool;
        }
        /// <summary>
        /// The admin form of UPDATE_USER_STAGE. When authentication is enabled, the admin id must
        /// be supplied in Reserve3, match the session Login and pass VALIDATE_EXEC_EXIST. The
        /// profile id itself is not compared with the session.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_USER_STAGE_ADM(StructCRMLib.TRX_IN_PARAM oParam)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oParam == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                string strKey = oParam.Key;
                int ProfileId = Convert.ToInt32(oParam.Reserve1);
                int nStage = Convert.ToInt32(oParam.Reserve2);
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    int nAdminId = 0;
                    // A null or empty Reserve3 leaves nAdminId at 0, which is rejected below with
                    // "Admin access id not send". For example, Reserve3 "7" with session Login 7
                    // and executive 7 on record passes.
                    if (oParam.Reserve3 != null)
                    {
                        if (oParam.Reserve3.Length > 0)
                            nAdminId = Convert.ToInt32(oParam.Reserve3);
                    }
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(strKey);
                    this.oLogMsg.logMsg("UPDATE_USER_STAGE_ADM: " + ProfileId.ToString() + " : Session Login " + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Information);
                    if (nAdminId > 0)
                    {
                        if (nAdminId != unTrustedSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(nAdminId))
                        {
                            this.oLogMsg.logMsg("UPDATE_USER_STAGE_ADM: Admin access-  Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                            return oRet_Bool;
                        }
                    }
                    else
                    {
                        this.oLogMsg.logMsg("UPDATE_USER_STAGE_ADM: Admin access id not send ", StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                // The same oUserKYC call as the user path, so an authorized admin can change the
                // stage of any profile id given in Reserve1.
                oRet_Bool = this.oUserKYC.UPDATE_USER_STAGE(strKey, ProfileId, nStage);
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("UPDATE_USER_STAGE " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);

            }
            return oRet_Bool;
        }
        /// <summary>
        /// Forwards a KYC document upload to oUserKYC. When authentication is enabled, the session
        /// Login must equal the ProfileId in the nested oKYC_DOC object.
        /// </summary>
        public StructNxLib.Ret_BOOL UPLOAD_KYC_DOC(StructNxLib.KYC_DOC oKYC_DOC)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oKYC_DOC == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oKYC_DOC.Key);
                    // This check reads the nested object, so a request without it throws, is
                    // logged and returns Result false. That only happens when authentication is
                    // enabled.
                    if (oKYC_DOC.oKYC_DOC.ProfileId != unTrustedSession.Login)
                    {
                        this.oLogMsg.logMsg("UPLOAD_KYC_DOC: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                oRet_Bool = this.oUserKYC.UPLOAD_KYC_DOC(oKYC_DOC);
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("UPLOAD_KYC_DOC " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);

            }
            return oRet_Bool;
        }
        /// <summary>
        /// Updates a KYC document status through oUserKYC after checking that the session owns
        /// ProfileId. On success with status RE_KYC_SUBMIT, it also sends a KYC_RE_SUBMIT mail to
        /// support, but only if the profile is cached in ht_User_Info.
        /// </summary>
        public StructNxLib.Ret_BOOL UPDATE_KYC_DOC_STATUS(StructNxLib.KYC_DOC_INFO oKYC_DOC_Status)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oKYC_DOC_Status == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oKYC_DOC_Status.Key);
                    if (oKYC_DOC_Status.ProfileId != unTrustedSession.Login)
                    {
                        this.oLogMsg.logMsg("UPDATE_KYC_DOC_STATUS: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                oRet_Bool = this.oUserKYC.UPDATE_KYC_DOC_STATUS(oKYC_DOC_Status);
                // The mail step runs only after the delegate reports success, so a failed update
                // never triggers a mail.
                if (oRet_Bool.Result)
                {
                    // Any other status returns the delegate's result unchanged.
                    if (oKYC_DOC_Status.oStatus == StructNxLib.KYC_STATUS.RE_KYC_SUBMIT)
                    {
                        // send email
                        if (this.ht_User_Info.Contains((int)oKYC_DOC_Status.ProfileId))
                        {
                            // ProfileId is cast to int for both Contains and the lookup. Hashtable
                            // compares boxed keys by type as well as value, so both calls must use
                            // the same key type as the stored entries.
                            StructCRMLib.TRX_PROFILE oProfile = (StructCRMLib.TRX_PROFILE)ht_User_Info[(int)oKYC_DOC_Status.ProfileId];
                            StructNxLib.MAILER_PARAM mailParam;
                            mailParam = new StructNxLib.MAILER_PARAM();
                            System.Collections.Hashtable htTemplate = new System.Collections.Hashtable();
                            // The USER_NAME token is filled with the profile's Email value, and
                            // the admin's remarks go into ADMIN_MSG.
                            htTemplate.Add("[#USER_NAME]", oProfile.Email);
                            htTemplate.Add("[#STATUS]", "RE SUBMIT KYC");
                            htTemplate.Add("[#ADMIN_MSG]", oKYC_DOC_Status.Remarks);

                            mailParam.lstTo = new System.Collections.Generic.List<string>();
                            mailParam.lstCc = new System.Collections.Generic.List<string>();
                            mailParam.lstBcc = new System.Collections.Generic.List<string>();

                            // The re-submit notice is addressed to oBrok.Support_Email, not to the
                            // user.
                            mailParam.lstTo.Add(oBrok.Support_Email);
                            mailParam.htTemplate = htTemplate;
                            mailParam.MailType = "KYC_RE_SUBMIT";
                            mailParam.Dealer = 1001;
                            this.oMailer.MAKE_EMAIL(mailParam);
                            // If the profile is not in ht_User_Info, no mail is sent and the
                            // delegate's result and message are kept.
                            oRet_Bool.Result = true;
                            oRet_Bool.MSG_USER = "Re submit request beebn raised";
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("UPDATE_KYC_DOC_STATUS " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);

            }
            return oRet_Bool;
        }
        /// <summary>
        /// Returns a user's KYC document info from oUserKYC, or a freshly constructed KYC_DOC when
        /// the input is null, the session check fails or an exception occurs. Callers cannot tell
        /// those cases apart from the return value alone.
        /// </summary>
        public StructNxLib.KYC_DOC GET_USER_KYC_INFO(StructNxLib.KYC_INFO oKYC_Info)
        {
            StructNxLib.KYC_DOC oRet_KYC = new StructNxLib.KYC_DOC();
            try
            {
                if (oKYC_Info == null)
                    return oRet_KYC;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();
                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oKYC_Info.Key);
                    // A positive CreatedBy selects admin access, which requires a session match
                    // and a known executive. Otherwise the request is treated as user access, and
                    // ProfileId must match the session.
                    if (oKYC_Info.CreatedBy > 0)
                    {
                        if (oKYC_Info.CreatedBy != unTrustedSession.Login || !oExecutiveLib.VALIDATE_EXEC_EXIST(oKYC_Info.CreatedBy))
                        {
                            this.oLogMsg.logMsg("GET_USER_KYC_INFO: Admin access invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                            return oRet_KYC;
                        }
                    }
                    else
                    {
                        // user access 
                        if (oKYC_Info.ProfileId != unTrustedSession.Login)
                        {
                            this.oLogMsg.logMsg("GET_USER_KYC_INFO: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                            return oRet_KYC;
                        }
                    }
                }
                // Once authorized, the whole request is forwarded; admins can read any ProfileId
                // it names.
                oRet_KYC = this.oUserKYC.GET_USER_KYC_INFO(oKYC_Info);
            }

            catch (System.Exception ex)
            {
                this.oLogMsg.logMsg("GET_USER_KYC_INFO " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);

            }
            return oRet_KYC;
        }
        /// <summary>
        /// Creates or updates a bonus rule in tbl_Rule_Bonus keyed by BonusID. When authentication
        /// is enabled, the session's Login must be a known executive; no id from the request is
        /// compared with it.
        /// </summary>
        public StructNxLib.Ret_BOOL ADD_TRN_BONUS(StructCRMLib.TRX_RL_BONUS_ADD oBonusAdd)
        {
            StructNxLib.Ret_BOOL oRet_Bool = new StructNxLib.Ret_BOOL();
            try
            {
                oRet_Bool.Result = false;
                if (oBonusAdd == null)
                    return oRet_Bool;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == StructNxLib.ENABLE_DISABLE.Enable)
                {
                    AuthenticationAPI.SESSION_RET unTrustedSession = oAuthenticateObj.VALIDATE_USER_SESSION(oBonusAdd.Key);
                    if (!oExecutiveLib.VALIDATE_EXEC_EXIST(unTrustedSession.Login))
                    {
                        this.oLogMsg.logMsg("ADD_TRN_BONUS: Invalid sesson #" + unTrustedSession.Login.ToString(), StructNxLib.LogItemSeverity.Critical);
                        return oRet_Bool;
                    }
                }
                // The current time is converted to UTC and written as CreatedOn when a new rule is
                // inserted.
                System.DateTime dtTrnTime = System.DateTime.Now.ToUniversalTime();
                int nCount = 0;
                // The count decides the branch: 0 inserts a new rule, and any match updates the
                // existing one.
                string MySql = "Select count(*) from tbl_Rule_Bonus with (nolock) where [BonusFID] =@BonusID ";
                SqlCommand cmd1 = new SqlCommand(MySql, oConnection);
                cmd1.Parameters.Add("@BonusID", oBonusAdd.BonusID);
                SqlDataReader dr1;
                dr1 = cmd1.ExecuteReader();
                if (dr1.Read())
                {
                    if (!dr1.IsDBNull(0))
                    {
                        // A NULL count leaves nCount at 0, which takes the insert branch.
                        nCount = Convert.ToInt32(dr1.GetValue(0));
                    }
                }
                dr1.Close();
                // For example, BonusID 5 with no row inserts and returns "Bonus Added
                // Sucecssfully". With a row present, the update branch returns "Bonus Updated
                // Sucecssfully".
                if (nCount <= 0)
                {
                    // The insert writes Name, the limits, Type, Value and CreatedOn. BonusFID is
                    // not among the inserted columns.
                    MySql = "Insert into tbl_Rule_Bonus ([Name],[Min], [Max], [Type], [Value], [CreatedOn])";
                    MySql += " values (@Name,@Min, @Max, @Type, @value, @dtTime)";
                    SqlCommand cmd = new SqlCommand(MySql, oConnection);
                    cmd.Parameters.Add("@Name", oBonusAdd.Bonus.Name);
                    cmd.Parameters.Add("@Min", oBonusAdd.Bonus.MIN);
                    cmd.Parameters.Add("@Max", oBonusAdd.Bonus.MAX);
                    cmd.Parameters.Add("@Type", (int)oBonusAdd.Bonus.Type);
                    cmd.Parameters.Add("@value", oBonusAdd.Bonus.Value);
                    cmd.Parameters.Add("@dtTime", dtTrnTime);
                    cmd.ExecuteNonQuery();
                    oRet_Bool.Result = true;
                    oRet_Bool.MSG_USER = "Bonus Added Sucecssfully ";
                }
                else
                {
                    // The update changes Min, Max, Type and Value only. Name and CreatedOn keep
                    // their stored values.
                    MySql = "Update tbl_Rule_Bonus set [Min] = @Min, [Max] = @Max, [Type] = @Type, [Value] = @value Where [BonusFID] = @BonusID ";
                    SqlCommand cmd = new SqlCommand(MySql, oConnection);
                    cmd.Parameters.Add("@BonusID", oBonusAdd.BonusID);
                    cmd.Parameters.Add("@Min", oBonusAdd.Bonus.MIN);
                    cmd.Parameters.Add("@Max", oBonusAdd.Bonus.MAX);
                    cmd.Parameters.Add("@Type", (int)oBonusAdd.Bonus.Type);
                    cmd.Parameters.Add("@value", oBonusAdd.Bonus.Value);
                    cmd.Parameters.Add("@dtTime", dtTrnTime);
                    cmd.ExecuteNonQuery();
                    // Result is set true after ExecuteNonQuery without checking how many rows
                    // changed.
                    oRet_Bool.Result = true;
                    oRet_Bool.MSG_USER = "Bonus Updated Sucecssfully ";
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions, including one from a null Bonus member, are logged here and leave
                // Result false.
                this.oLogMsg.logMsg("ADD_TRN_BONUS " + ex.Message.ToString(), StructNxLib.LogItemSeverity.Critical);
            }
            return oRet_Bool;
        }
    }
}
