/*
 * Handles user signup, login, the two-step password reset, and profile reads and address updates
 * for the partial Bravifen class. It works against tbl_Users and tbl_Quick_Code through the shared
 * SqlConnection oConnection, and each method first calls InitializeDB when that connection is not
 * open. Signup inserts the user row, mirrors the new profile into the in-memory hashtables
 * ht_User_Info, ht_ReferCode_Info, ht_Profile_Partner and ht_All_Users, hands them to the wallet
 * and commission components, and then opens a wallet account. A reset takes two calls:
 * FORGOT_USER_PWD stores and mails a code, and FORGOT_USER_PWD_REQ later takes that code with a
 * new password, writes the password and expires the profile's type-1 codes. Each public method
 * catches any exception, logs it and returns the result object as far as it was filled.
 */
using System;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Collections;
using System.Security.Cryptography;
using StructNxLib;
using StructCRMLib;
using STRUCT_MASTER;
using GenerateRefLib;

namespace Bravifen
{
    public partial class Bravifen
    {
        /// <summary>
        /// Builds an eight-character string by picking each character from the fixed set in chars
        /// with a cryptographic random generator. MAKE_USER_SIGNUP uses it for the initial stored
        /// password and FORGOT_USER_PWD uses it for the reset code.
        /// </summary>
        private string GENERATE_PWD()
        {
            string chars = "COSMWALETNSG@213564";
            char[] result = new char[8];
            // The generator is disposed when the loop ends, and one four-byte buffer is refilled
            // for each character.
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] buffer = new byte[4];
                for (int i = 0; i < result.Length; i++)
                {
                    rng.GetBytes(buffer);
                    // The four random bytes become an unsigned 32-bit value, and its remainder by
                    // the set's length is the index, so the index always lies in 0..L-1. With a
                    // set length L, a drawn value of 2L+5 selects index 5.
                    result[i] = chars[(int)(BitConverter.ToUInt32(buffer, 0) % (uint)chars.Length)];
                }
            }
            // ToLower folds the set's upper-case letters, and characters that are not letters pass
            // through unchanged. Callers store and compare this exact lowercased value.
            return new string(result).ToLower();
        }
        /// <summary>
        /// Creates a user when no tbl_Users row has the request's email. It inserts the row and
        /// then registers the new profile with the deposit, referral, partner, wallet and
        /// commission parts. When the email already exists, it returns that profile with the
        /// IN_ACTIVE flag.
        /// </summary>
        public TRX_USER_SIGNUP_RET MAKE_USER_SIGNUP(TRX_USER_SIGNUP oUserSignup)
        {
            TRX_USER_SIGNUP_RET oRet = new TRX_USER_SIGNUP_RET();
            try
            {
                // A null request returns a response that still has its default values, and nothing
                // is written.
                if (oUserSignup == null)
                    return oRet;


                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                int Profile = 0;
                int Status_User = 0;
                string Str_Password = "";
                // This email lookup decides between the new and the existing branch. The NOLOCK
                // hint reads without waiting on locks held by other writers. Status_Login and
                // Password are read here, but only ProfileID drives the branch below.
                string strSql = "Select ProfileID, [Status_Login], [Password] from tbl_Users with (nolock) where [Email] = @Email ";
                using (SqlCommand sqlCheck = new SqlCommand(strSql, oConnection))
                {
                    sqlCheck.Parameters.Add("@Email", oUserSignup.Email);
                    using (SqlDataReader sqlReader = sqlCheck.ExecuteReader())
                    {
                        // Only the first matching row is read, so if the email occurs more than
                        // once, the first row returned decides.
                        if (sqlReader.Read())
                        {
                            if (!sqlReader.IsDBNull(0))
                                Profile = Convert.ToInt32(sqlReader.GetValue(0));

                            if (!sqlReader.IsDBNull(1))
                                Status_User = Convert.ToInt32(sqlReader.GetValue(1));

                            if (!sqlReader.IsDBNull(2))
                                Str_Password = Convert.ToString(sqlReader.GetValue(2));
                        }
                    }
                }


                // A zero or negative Profile means no row was found, or its ProfileID was null, so
                // a new account is created.
                if (Profile <= 0)
                {
                    // This one UTC time is used for CreatedOn, for UpdatedOn and for the cached
                    // Tm_Created string, so all three match.
                    DateTime tm_Current = DateTime.Now.ToUniversalTime();
                    string Str_Constant = "";
                    int Refer_By = 0;
                    // The generated password is what goes into the row. It reaches the caller only
                    // in NO_OTP_SIGNUP mode.
                    string Str_Pwd_Orginal = GENERATE_PWD();
                    int LoginStatus = (int)STATUS.ENABLED;
                    int KYCStatus = (int)STATUS.ENABLED;
                    // Stage 1 fills Stage and Plan in the row, KYC_Stage and PlanID in the cache,
                    // and the cached State field as the string "1".
                    int Stage = 1;
                    string profile_Image = "demo_Image";
                    strSql = "Insert into tbl_Users ([First],[Last], [Email], [Password], [ProfilePic], [Phone], [Addr], [City], [Country], [State], [ZipCode], [CreatedOn], [UpdatedOn], [Refer_By], [Stage],[Plan], [Status_Login], [Status_KYC], [ReferCode] )";
                    strSql += " values(@First,@Last,@Email,@Password,@profile_Image,@Phone,@Addr,@City,@Country,@State,@Zipcode,";
                    // The trailing SELECT @@IDENTITY runs in the same batch as the insert.
                    // ExecuteScalar therefore returns the new row's identity value instead of a
                    // row count.
                    strSql += "@CreatedOn,@ModifiedOn,@ReferBy,@Stage,@Plan,@LoginStatus,@KYCStatus,@ReferCode); SELECT @@IDENTITY as UserId ";
                    using (SqlCommand sqlCommand = new SqlCommand(strSql, oConnection))
                    {
                        // Null request fields become empty strings before they are bound. Addr,
                        // City, State and ZipCode are always inserted as empty strings from
                        // Str_Constant.
                        string TMP_First = "";
                        string TMP_Last = "";
                        string TMP_Email = "";
                        string TMP_Phone = "";
                        string TMP_Country = "";

                        if (oUserSignup.First != null)
                            TMP_First = oUserSignup.First;

                        if (oUserSignup.Last != null)
                            TMP_Last = oUserSignup.Last;

                        if (oUserSignup.Email != null)
                            TMP_Email = oUserSignup.Email;

                        if (oUserSignup.Phone != null)
                            TMP_Phone = oUserSignup.Phone;

                        if (oUserSignup.Country != null)
                            TMP_Country = oUserSignup.Country;

                        sqlCommand.Parameters.Add("@First", TMP_First);
                        sqlCommand.Parameters.Add("@Last", TMP_Last);
                        sqlCommand.Parameters.Add("@Email", TMP_Email);
                        sqlCommand.Parameters.Add("@Password", Str_Pwd_Orginal);
                        sqlCommand.Parameters.Add("@profile_Image", profile_Image);
                        sqlCommand.Parameters.Add("@Phone", TMP_Phone);
                        sqlCommand.Parameters.Add("@Addr", Str_Constant);
                        sqlCommand.Parameters.Add("@City", Str_Constant);
                        sqlCommand.Parameters.Add("@Country", TMP_Country);
                        sqlCommand.Parameters.Add("@State", Str_Constant);
                        sqlCommand.Parameters.Add("@Zipcode", Str_Constant);
                        sqlCommand.Parameters.Add("@CreatedOn", tm_Current);
                        sqlCommand.Parameters.Add("@ModifiedOn", tm_Current);
                        sqlCommand.Parameters.Add("@ReferBy", Refer_By);
                        sqlCommand.Parameters.Add("@Stage", Stage);
                        sqlCommand.Parameters.Add("@Plan", Stage);
                        sqlCommand.Parameters.Add("@LoginStatus", LoginStatus);
                        sqlCommand.Parameters.Add("@KYCStatus", KYCStatus);

                        // The refer code is generated once. It is written into the row and also
                        // registered in ht_ReferCode_Info further down, so that later signups can
                        // quote it as their AgentCode.
                        string Str_ReferCode = oGenerateRef.GET_REF_ALPHA_NUMERIC_SHORT();
                        sqlCommand.Parameters.Add("@ReferCode", Str_ReferCode);

                        object result = sqlCommand.ExecuteScalar();
                        // ExecuteScalar yields the first column of the first row, here the
                        // identity, and Convert.ToInt64 turns it into the profile id used by every
                        // later step.
                        oRet.Profile = Convert.ToInt64(result);

                        // The deposit snapshot is only added for a positive id. The steps after
                        // this block do not check the id again.
                        if (oRet.Profile > 0)
                        {
                            DEPT_USER_SNAP oSnapIN = new DEPT_USER_SNAP();
                            oSnapIN.UserID = Convert.ToInt32(oRet.Profile);
                            oSnapIN.Name = oUserSignup.First;
                            oSnapIN.Email = oUserSignup.Email;
                            oDepositObj.ADD_USER_SNAP_SINGLE(oSnapIN);
                        }

                        

                        // In EMAIL_SIGNUP mode the response tells the caller to request an email
                        // OTP, and the generated password is not returned.
                        if (oSettings.oSignupMode == SIGNUP_MODE.EMAIL_SIGNUP)
                        {
                            oRet.oFlag = SIGN_UP_FLAGS.REQUEST_EMAIL_OTP;
                            oRet.ADM_MSG = "Profile created successfully ";
                            TDK_GENERATE_OTP oOTPReq = new TDK_GENERATE_OTP();
                            oOTPReq.Source = TDK_OTP_SOURCE.SIGNUP;
                            oOTPReq.ProfileId = oRet.Profile;
                            oOTPReq.Type = TDK_OTP_TYPE.EMAIL;
                        }

                        // NO_OTP_SIGNUP is the only path that returns the generated password to
                        // the caller. Under any other mode, oFlag keeps its default value while
                        // the account is still created.
                        if (oSettings.oSignupMode == SIGNUP_MODE.NO_OTP_SIGNUP)
                        {
                            oRet.oFlag = SIGN_UP_FLAGS.EMAIL_OTP_DISABLED;
                            oRet.Password = Str_Pwd_Orginal;
                            oRet.ADM_MSG = "Profile created successfully ";
                        }



                        oLogMsg.logMsg("MAKE_USER_SIGNUP " + oSettings.oSignupMode.ToString(), LogItemSeverity.ERROR);

                        #region user_Profile_Info
                        // The cached TRX_PROFILE mirrors the inserted row, so other code can read
                        // the new user without querying tbl_Users.
                        TRX_PROFILE oProfile = new TRX_PROFILE();
                        oProfile.Tm_Created = new TIMESTAMP_INFO();

                        oProfile.Profile = Convert.ToInt32(oRet.Profile);
                        oProfile.First = oUserSignup.First;
                        oProfile.Last = oUserSignup.Last;
                        oProfile.Email = oUserSignup.Email;
                        oProfile.ProfilePic = profile_Image;
                        oProfile.Phone = oUserSignup.Phone;
                        oProfile.Addr = Str_Constant;
                        oProfile.City = Str_Constant;
                        oProfile.Country = oUserSignup.Country;
                        oProfile.State = Convert.ToString(Stage);
                        oProfile.ZipCode = Str_Constant;
                        // The timestamp is stored as a 24-hour string in the yyyy-MM-dd HH:mm:ss
                        // format.
                        oProfile.Tm_Created.Tm_Str = tm_Current.ToString("yyyy-MM-dd HH:mm:ss");
                        oProfile.ReferBy = Refer_By;
                        oProfile.KYC_Stage = Stage;
                        oProfile.PlanID = Stage;
                        oProfile.Status_Login = STATUS.ENABLED;
                        oProfile.Status_KYC = STATUS.ENABLED;
                        oProfile.ReferCode = Str_ReferCode;

                        // The Contains guard keeps Hashtable.Add from throwing on a duplicate key.
                        // If an entry already exists, it is kept unchanged.
                        if (!ht_User_Info.Contains(oProfile.Profile))
                            ht_User_Info.Add(oProfile.Profile, oProfile);
                        #endregion

                        #region Referral_Code
                        // Int_Refer_By stays 0 unless the agent code resolves. The partner
                        // fallback below only uses a referrer when this value is positive.
                        long Int_Refer_By = 0;
                        if (oUserSignup.AgentCode != null)
                        {
                            if (oUserSignup.AgentCode.Length > 0)
                            {
                                // ht_ReferCode_Info maps a refer code string to the profile that
                                // owns it. An unknown code is only logged, and signup carries on
                                // without a referral.
                                if (ht_ReferCode_Info.Contains(oUserSignup.AgentCode))
                                {
                                    int Ref_By = Convert.ToInt32(ht_ReferCode_Info[oUserSignup.AgentCode]);
                                    IBNx_REFERAL_ADD oRef = new IBNx_REFERAL_ADD();
                                    oRef.CommissionID = 0;
                                    oRef.ReferBy = Ref_By;
                                    oRef.MasterID = oRet.Profile;
                                    Int_Refer_By = Ref_By;

                                    oLogMsg.logMsg("MAKE_USER_SIGNUP:  Going to add " + oRef.MasterID.ToString(), LogItemSeverity.INFO);
                                    // The referral link is recorded only through the commission
                                    // library, and a failure is just logged. The tbl_Users row
                                    // keeps the Refer_By value of 0 that was inserted above.
                                    Ret_BOOL oRetReferal = oCommissionLib.ADD_IBNx_REFERAL(oRef);

                                    if (oRetReferal.Result)
                                        oLogMsg.logMsg("MAKE_USER_SIGNUP: Referral code added", LogItemSeverity.INFO);
                                    else
                                        oLogMsg.logMsg("MAKE_USER_SIGNUP: Failed to add referral code", LogItemSeverity.ERROR);
                                }
                                else
                                    oLogMsg.logMsg("MAKE_USER_SIGNUP: Invalid referral code ", LogItemSeverity.ERROR);
                            }
                        }


                        int ProfileSelf = Convert.ToInt32(oRet.Profile);
                        // The new user's own code is registered against its profile id, with the
                        // value stored as an int and read back through Convert.ToInt32.
                        if (!ht_ReferCode_Info.Contains(Str_ReferCode))
                            ht_ReferCode_Info.Add(Str_ReferCode, ProfileSelf);
                        #endregion

                        // Partner assignment runs only when partners are enabled. A valid partner
                        // code on the request takes priority; otherwise the new profile inherits
                        // its referrer's partner.
                        if (oPartnerAllow == ENABLE_DISABLE.ENABLE)
                        {
                            bool blnProfAdd = false;
                            if (oUserSignup.PartnerCode != null)
                            {
                                if (oUserSignup.PartnerCode.Length > 0)
                                {
                                    if (ht_PartnerCode_Info.Contains(oUserSignup.PartnerCode))
                                    {
                                        // ht_PartnerCode_Info maps a partner code to a
                                        // TRX_PARTNER_GET, and its oPartner.ExecID is stored as
                                        // the PartnerID.
                                        TRX_PARTNER_GET oPartnerInfo = (TRX_PARTNER_GET)ht_PartnerCode_Info[oUserSignup.PartnerCode];

                                        string Str_Partner = "Insert into tbl_EC_Partner_Clnts ([PartnerID], [ProfileID] ) values (@Partner, @profile) ";
                                        using (SqlCommand objPTSQL = new SqlCommand(Str_Partner, oConnection))
                                        {
                                            objPTSQL.Parameters.Add("@Partner", oPartnerInfo.oPartner.ExecID);
                                            objPTSQL.Parameters.Add("@profile", (int)oRet.Profile);
                                            objPTSQL.ExecuteNonQuery();

                                            // ht_Profile_Partner is keyed by the profile id held
                                            // as a long. The lookups in this file cast to long
                                            // because a boxed int key would not equal a boxed long
                                            // key.
                                            if (!ht_Profile_Partner.Contains(oRet.Profile))
                                                ht_Profile_Partner.Add(oRet.Profile, oPartnerInfo.oPartner.ExecID);

                                            blnProfAdd = true;
                                        }
                                    }
                                }
                            }


                            // Example of the fallback: profile 10 is mapped to partner 7. A new
                            // signup that used profile 10's refer code gets Int_Refer_By 10, finds
                            // ht_Profile_Partner[10L] = 7, and inserts the row (7, new id).
                            if (!blnProfAdd)
                            {
                                if (Int_Refer_By > 0)
                                {
                                    if (ht_Profile_Partner.Contains(Int_Refer_By))
                                    {
                                        int PtID = (int)ht_Profile_Partner[Int_Refer_By];

                                        string Str_Partner = "Insert into tbl_EC_Partner_Clnts ([PartnerID], [ProfileID] ) values (@Partner, @profile) ";
                                        using (SqlCommand objPTSQL = new SqlCommand(Str_Partner, oConnection))
                                        {
                                            objPTSQL.Parameters.Add("@Partner", PtID);
                                            objPTSQL.Parameters.Add("@profile", (int)oRet.Profile);
                                            objPTSQL.ExecuteNonQuery();

                                            if (!ht_Profile_Partner.Contains(oRet.Profile))
                                                ht_Profile_Partner.Add(oRet.Profile, PtID);
                                        }
                                    }
                                }
                            }
                        }



                        #region User Info 

                        // This wallet-side user record leaves Last empty, puts the AgentCode the
                        // user typed into ReferCode (not the user's own code), and sets KYC to
                        // PENDING, while the tbl_Users row was inserted with Status_KYC ENABLED.
                        CMT_USER_INFO oUserA = new CMT_USER_INFO();
                        oUserA.LoginID = (int)oRet.Profile;
                        oUserA.oContact = new CMT_USER_CONTACT();
                        oUserA.DOB = "";
                        oUserA.oContact.Phone = oUserSignup.Phone;
                        oUserA.oContact.Email = oUserSignup.Email;
                        oUserA.oAddr = new CMT_USER_ADDR();
                        oUserA.oAddr.Address = Str_Constant;
                        oUserA.oAddr.City = Str_Constant;
                        oUserA.oAddr.State = Str_Constant;
                        oUserA.oAddr.Country = oUserSignup.Country;
                        oUserA.oAddr.Zipcode = Str_Constant;
                        oUserA.First = oUserSignup.First;
                        oUserA.Last = "";
                        oUserA.ReferCode = oUserSignup.AgentCode;
                        oUserA.Status_KYC = STRUCT_MASTER.CMT_STATUS.PENDING;

                        if (!ht_All_Users.Contains(oUserA.LoginID))
                            ht_All_Users.Add(oUserA.LoginID, oUserA);

                        // Both calls receive the whole hashtables, which is how the wallet and
                        // commission components learn about the user who was just added.
                        oWalletAPI.INITIAL_WALLET_PR(ht_All_Users);
                        oCommissionLib.INITIAL_USER_PROFILE_HASH(ht_User_Info);
                        #endregion

                        // A wallet account is opened for the new profile with the fixed currency,
                        // package and tag values set here.
                        CMT_OPEN_ACCOUNT oOpenAC = new CMT_OPEN_ACCOUNT();
                        oOpenAC.Currency = "INR";
                        oOpenAC.PkgID = 1001;
                        oOpenAC.Profile = (int)oRet.Profile;
                        oOpenAC.Tag = "0";
                        CMT_ACCOUNT_INFO oRetAcct = oWalletAPI.OPEN_AN_ACCOUNT(oOpenAC);
                        // An account number above zero counts as success. Only then is the wallet
                        // user initialised and SYNC_WALLET_CACHE called for this login.
                        if (oRetAcct.AccountNo > 0)
                        {
                            oWalletAPI.INITIAL_WALLET_USER(oUserA);
                            SYNC_WALLET_CACHE(oUserA.LoginID);
                            oLogMsg.logMsg("User wallet created successfully #" + oRetAcct.AccountNo.ToString(), LogItemSeverity.INFO);
                        }
                        else
                            oLogMsg.logMsg("Failed to use wallet #" + oRet.Profile.ToString(), LogItemSeverity.ERROR);
                    }
                }
                else
                {
                    // For an existing email, the response carries the stored profile id and the
                    // IN_ACTIVE flag. Nothing is written, and no password is returned.
                    oRet.Profile = Profile;
                    oRet.oFlag = SIGN_UP_FLAGS.IN_ACTIVE;
                    oRet.ADM_MSG = "Profile created successfully ";
                }

            }
            catch (Exception ex)
            {
                // The partly built response is returned. A failure after the insert therefore
                // still returns the new Profile, with the account row already in place.
                oLogMsg.logMsg("MAKE_USER_SIGNUP: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRet;
        }

        #region Login Functions
        /// <summary>
        /// Matches the email and password against tbl_Users exactly as stored, which for a new
        /// account is the lowercased generated password. On a match it fills the response, maps the
        /// partner and creates a session.
        /// </summary>
        public TRX_USER_LOGIN_RESP LOGIN_USER(TRX_USER_LOGIN oLoginReq)
        {
            TRX_USER_LOGIN_RESP oRet = new TRX_USER_LOGIN_RESP();
            try
            {
                if (oLoginReq == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();


                // The password is compared inside the query, so a wrong password and an unknown
                // email both read no row and look the same to the caller.
                string strSql = "Select [First], Status_Login, Status_KYC, Stage,[ProfileId] from tbl_Users with (nolock) where [Email] = @Email and [Password] = @Password ";
                using (SqlCommand sqlCheck = new SqlCommand(strSql, oConnection))
                {
                    sqlCheck.Parameters.AddWithValue("@Email", oLoginReq.Email);
                    sqlCheck.Parameters.AddWithValue("@Password", oLoginReq.Password);

                    using (SqlDataReader sqlReader = sqlCheck.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            // Fields are filled only when First is not null. Columns 1 to 4 are
                            // converted without null checks, so a null there throws and is caught
                            // below.
                            if (!sqlReader.IsDBNull(0))
                            {
                                oRet.Name = Convert.ToString(sqlReader.GetValue(0));
                                oRet.Login = (STATUS)Convert.ToInt32(sqlReader.GetValue(1));
                                oRet.KYC = (STATUS)Convert.ToInt32(sqlReader.GetValue(2));
                                oRet.Stage = Convert.ToInt32(sqlReader.GetValue(3));
                                oRet.ProfileId = Convert.ToInt32(sqlReader.GetValue(4));
                                oRet.Email = oLoginReq.Email;

                                // If the profile is linked to a partner, that partner id is
                                // returned as AccessID. The key is cast to long to match how
                                // signup stores it.
                                if (ht_Profile_Partner.Contains((long)oRet.ProfileId))
                                {
                                    int AccessID = (int)ht_Profile_Partner[(long)oRet.ProfileId];
                                    oRet.AccessID = AccessID;
                                }

                                // A session key is created only when authentication is enabled;
                                // otherwise Key stays unset.
                                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                                {
                                    AuthenticationAPI.SESSION_CREATE oCrt = oAuthenticateObj.GENERATE_USER_SESSION(oRet.ProfileId);
                                    oRet.Key = oCrt.Session;
                                }
                            }
                        }
                    }
                }


                // The UpdatedOn refresh only runs when the stored Status_Login is a positive
                // number. With no matching row, Login keeps the default of a new response.
                if ((int)oRet.Login > 0)
                {
                    DateTime tm_Current = DateTime.Now.ToUniversalTime();
                    string Str_LSql = "Update tbl_Users set UpdatedOn = @Update where ProfileId = @Profile";
                    using (SqlCommand objQ = new SqlCommand(Str_LSql, oConnection))
                    {
                        objQ.Parameters.AddWithValue("@Profile", oRet.ProfileId);
                        objQ.Parameters.AddWithValue("@Update", tm_Current);
                        objQ.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("LOGIN_USER: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRet;
        }





        /// <summary>
        /// First step of a password reset. It finds the profile by email, marks its earlier codes
        /// of the requested Type, stores a new code and mails it to that address.
        /// </summary>
        public Ret_BOOL FORGOT_USER_PWD(TRX_RST_FRWD oReq)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            oRet.Result = false;
            try
            {
                oRet.Result = false;
                if (oReq == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();


                // The request's Type decides which of the profile's earlier codes are marked below
                // and is stored on the new code.
                int Type = oReq.Type;
                int Profile = 0;
                string Name = "";
                string strSql = "";

                strSql = "select ProfileId, [First] from tbl_Users with (nolock) where Email = @Email ";
                using (SqlCommand sqlCheck = new SqlCommand(strSql, oConnection))
                {
                    sqlCheck.Parameters.Add("@Email", oReq.Email);

                    using (SqlDataReader sqlReader = sqlCheck.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            if (!sqlReader.IsDBNull(0))
                                Profile = Convert.ToInt32(sqlReader.GetValue(0));
                            // Name is read without a DBNull check, and Convert.ToString turns a
                            // null First into an empty string.
                            Name = Convert.ToString(sqlReader.GetValue(1));
                        }
                    }
                }
                

                // An unknown email leaves Result false with no message, and no mail is sent.
                if (Profile > 0)
                {
                    int Count = 0;
                    // The count only decides whether the bulk update below runs. It does not limit
                    // how many earlier codes exist.
                    strSql = "select Count(*) from tbl_Quick_Code with (nolock) where ProfileID =@Profile and [Type] = @Type";
                    using (SqlCommand sqlCheck = new SqlCommand(strSql, oConnection))
                    {
                        sqlCheck.Parameters.Add("@Profile", Profile);
                        sqlCheck.Parameters.Add("@Type", Type);

                        using (SqlDataReader sqlReader = sqlCheck.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                if (!sqlReader.IsDBNull(0))
                                    Count = Convert.ToInt32(sqlReader.GetValue(0));
                            }
                        }
                    }

                    if (Count > 0)
                    {
                        // Earlier codes for this profile and Type all get status 3 before the new
                        // code is inserted. When FORGOT_USER_PWD_REQ looks up a code, it then
                        // reads the status of whichever row matches.
                        int Status_Code = 3;
                        string strSqll = "Update tbl_Quick_Code set [Status] = @Status where ProfileID =@Profile and [Type] = @Type";
                        using (SqlCommand objSql = new SqlCommand(strSqll, oConnection))
                        {
                            objSql.Parameters.Add("@Profile", Profile);
                            objSql.Parameters.Add("@Type", Type);
                            objSql.Parameters.Add("@Status", Status_Code);
                            objSql.ExecuteNonQuery();
                            oRet.Result = true;
                        }
                    }

                    int Status = (int)STATUS.ENABLED;
                    DateTime tm_Current = DateTime.Now.ToUniversalTime();
                    // The code comes from GENERATE_PWD, so it is eight lowercase-folded
                    // characters. It is inserted with the ENABLED status, which
                    // FORGOT_USER_PWD_REQ requires before it accepts a password change.
                    string Str_Pwd = GENERATE_PWD();
                    strSql = "Insert into tbl_Quick_Code ([ProfileID], [Code], [Type], [CreatedOn], [Status]) values (@Profile, @Code,";
                    strSql += " @Type, @CreatedOn, @Status)";
                    MAILER_PARAM oMail = new MAILER_PARAM();

                    // The keys are placeholder tokens paired with their values for the
                    // USER_RESET_LINK mail template.
                    Hashtable ht = new Hashtable();
                    ht.Add("[#User_Name]", Name);
                    ht.Add("[#Reset_Code]", Str_Pwd);
                    oMail.lstTo = new List<string>();
                    oMail.lstCc = new List<string>();
                    oMail.lstBcc = new List<string>();
                    oMail.lstTo.Add(oReq.Email);
                    oMail.htTemplate = ht;
                    oMail.MailType = "USER_RESET_LINK";
                    oMail.Dealer = 1001;

                    // The mail is sent before the code row is inserted, so the mail step comes
                    // first in the sequence.
                    oMailer.MAKE_EMAIL(oMail);

                    using (SqlCommand sqlCommand = new SqlCommand(strSql, oConnection))
                    {
                        sqlCommand.Parameters.Add("@Profile", Profile);
                        sqlCommand.Parameters.Add("@Code", Str_Pwd);
                        sqlCommand.Parameters.Add("@Type", Type);
                        sqlCommand.Parameters.Add("@CreatedOn", tm_Current);
                        sqlCommand.Parameters.Add("@Status", Status);
                        sqlCommand.ExecuteNonQuery();
                        // Result is true once the insert has run, whether or not any earlier codes
                        // were marked.
                        oRet.Result = true;
                        oRet.MSG_USER = "Forgot password updated sucecssfully ";
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("FORGOT_USER_PWD " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRet;
        }

        /// <summary>
        /// Second step of a password reset. It resolves the code to a profile and, if the code is
        /// ENABLED and the profile has an email, writes the new password, mails it and expires the
        /// profile's type-1 codes.
        /// </summary>
        public Ret_BOOL FORGOT_USER_PWD_REQ(TRX_RST_FRWD_REQ oFwsReq)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                oRet.Result = false;
                if (oFwsReq == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();


                int Profile = 0;
                // The status starts as EXPIRED, so a code that is not found, or a row with a null
                // ProfileID, is never treated as usable.
                STATUS oStatus = STATUS.EXPIRED;

                // The code is looked up across all profiles and types, and only the first returned
                // row is read.
                string strSql = "select [ProfileID], [Status]  from tbl_Quick_Code with (nolock) where [Code] = @Code ";
                using (SqlCommand sqlCheck = new SqlCommand(strSql, oConnection))
                {
                    sqlCheck.Parameters.Add("@Code", oFwsReq.Code);

                    using (SqlDataReader sqlReader = sqlCheck.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            if (!sqlReader.IsDBNull(0))
                            {
                                Profile = Convert.ToInt32(sqlReader.GetValue(0));
                                oStatus = (STATUS)Convert.ToInt32(sqlReader.GetValue(1));
                            }
                        }
                    }
                }

                if (Profile > 0)
                {
                    string Email = "";
                    string Str_Name = "";
                    strSql = "Select [First],[Email] from tbl_Users with (nolock) where ProfileID = @Profile ";
                    using (SqlCommand sqlCheck = new SqlCommand(strSql, oConnection))
                    {
                        sqlCheck.Parameters.Add("@Profile", Profile);
                        using (SqlDataReader sqlReader = sqlCheck.ExecuteReader())
                        {
                            if (sqlReader.Read())
                            {
                                if(!sqlReader.IsDBNull(0))
                                    Str_Name = Convert.ToString(sqlReader.GetValue(0));

                                if (!sqlReader.IsDBNull(1))
                                    Email = Convert.ToString(sqlReader.GetValue(1));

                            }
                        }
                    }


                    // With no email on the profile, nothing is changed and Result stays false.
                    if (Email.Length > 0)
                    {
                        // Expiry below uses the fixed Type 1. Codes issued under a different Type
                        // keep their status after the password changes.
                        int Type = 1;
                        // The password is only changed when the matched code is ENABLED, which is
                        // the status FORGOT_USER_PWD gives a fresh code.
                        if (oStatus == STATUS.ENABLED)
                        {
                            strSql = "Update tbl_Users set [Password] = @Password where ProfileID =@Profile ";
                            using (SqlCommand objSql = new SqlCommand(strSql, oConnection))
                            {
                                objSql.Parameters.Add("@Profile", Profile);
                                objSql.Parameters.Add("@Password", oFwsReq.Pwd);
                                objSql.ExecuteNonQuery();

                                MAILER_PARAM oMail = new MAILER_PARAM();

                                Hashtable ht = new Hashtable();
                                ht.Add("[#User_Name]", Str_Name);
                                ht.Add("[#Email]", Email);
                                // The mail template receives the new password itself along with
                                // the name and email.
                                ht.Add("[#NewPass]", oFwsReq.Pwd);
                                oMail.lstTo = new List<string>();
                                oMail.lstCc = new List<string>();
                                oMail.lstBcc = new List<string>();
                                oMail.lstTo.Add(Email);
                                oMail.htTemplate = ht;
                                oMail.MailType = "USER_RESET_PWD";
                                oMail.Dealer = 1001;

                                oMailer.MAKE_EMAIL(oMail);
                            }
                            // Every type-1 code of the profile is marked EXPIRED after the change.
                            // Sending the same code again then lands in the EXPIRED branch below.
                            int Status = (int)STATUS.EXPIRED;
                            string strSqll = "Update tbl_Quick_Code set [Status] = @Status where ProfileID =@Profile and [Type] = @Type";
                            using (SqlCommand objSql = new SqlCommand(strSqll, oConnection))
                            {
                                objSql.Parameters.Add("@Profile", Profile);
                                objSql.Parameters.Add("@Type", Type);
                                objSql.Parameters.Add("@Status", Status);
                                objSql.ExecuteNonQuery();
                                oRet.Result = true;
                                oRet.MSG_USER = "Password updated sucecssfully ";
                            }
                        }
                    }

                    // This check runs even when the email was empty. Any status other than ENABLED
                    // or EXPIRED leaves Result false and MSG_USER unset.
                    if (oStatus == STATUS.EXPIRED)
                    {
                        oRet.Result = false;
                        oRet.MSG_USER = "Invalid reset password link" ;
                        oLogMsg.logMsg("FORGOT_USER_PWD_REQ: " + oRet.MSG_USER, LogItemSeverity.ERROR);
                    }
                }
                else
                {
                    // This branch covers both an unknown code and a code row whose ProfileID is
                    // null.
                    oRet.MSG_USER = "Invalid Profile exists " ;
                    oLogMsg.logMsg("FORGOT_USER_PWD_REQ: " + oRet.MSG_USER, LogItemSeverity.ERROR);
                }
               
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("FORGOT_USER_PWD_REQ " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRet;
        }
        #endregion

        #region User_Management
        /// <summary>
        /// Reads one tbl_Users row by ProfileId into a TRX_PROFILE. Both timestamp holders are
        /// created up front, so callers can read Tm_Str even when no row matches.
        /// </summary>
        public TRX_PROFILE GET_USER_INFO(int Profile)
        {
            TRX_PROFILE oProfile = new TRX_PROFILE();
            oProfile.Tm_Created = new TIMESTAMP_INFO();
            oProfile.Tm_Updated = new TIMESTAMP_INFO();

            try
            {
                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                // The column order here fixes the GetValue indices used below, so adding or moving
                // a column means shifting every index after it.
                string Str_Sql = " SELECT [ProfileId], [First],[Last], [Email], [Password], [ProfilePic], [Phone], [Addr], [City], ";
                Str_Sql += " [Country], [State], [ZipCode], [CreatedOn], [UpdatedOn], [Refer_By], [Stage], [Plan], [Status_Login], ";
                Str_Sql += " [Status_KYC], [ReferCode] ";
                Str_Sql += "FROM tbl_Users WHERE [ProfileId] =@ProfileId";
                using (SqlCommand objSql = new SqlCommand(Str_Sql, oConnection))
                {
                    objSql.Parameters.Add("@ProfileId", Profile);
                    using (SqlDataReader sqlReader = objSql.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            // Only ProfileId is checked for null. Convert.ToString returns an
                            // empty string for a null text column, but Convert.ToDateTime and
                            // Convert.ToInt32 throw on a null, and the catch then returns the
                            // fields set so far.
                            if (!sqlReader.IsDBNull(0))
                            {
                                oProfile.Profile = Convert.ToInt32(sqlReader.GetValue(0));
                                oProfile.First = Convert.ToString(sqlReader.GetValue(1));
                                oProfile.Last = Convert.ToString(sqlReader.GetValue(2));
                                oProfile.Email = Convert.ToString(sqlReader.GetValue(3));
                                // Passwerd receives the stored password as it is held in the
                                // table.
                                oProfile.Passwerd = Convert.ToString(sqlReader.GetValue(4));
                                oProfile.ProfilePic = Convert.ToString(sqlReader.GetValue(5));
                                oProfile.Phone = Convert.ToString(sqlReader.GetValue(6));
                                oProfile.Addr = Convert.ToString(sqlReader.GetValue(7));
                                oProfile.City = Convert.ToString(sqlReader.GetValue(8));
                                oProfile.Country = Convert.ToString(sqlReader.GetValue(9));
                                oProfile.State = Convert.ToString(sqlReader.GetValue(10));
                                oProfile.ZipCode = Convert.ToString(sqlReader.GetValue(11));
                                DateTime tm_Dt1 = Convert.ToDateTime(sqlReader.GetValue(12));
                                oProfile.Tm_Created.Tm_Str = tm_Dt1.ToString("yyyy-MM-dd HH:mm:ss");
                                DateTime tm_Dt2 = Convert.ToDateTime(sqlReader.GetValue(13));
                                oProfile.Tm_Updated.Tm_Str = tm_Dt2.ToString("yyyy-MM-dd HH:mm:ss");
                                oProfile.ReferBy = Convert.ToInt32(sqlReader.GetValue(14));
                                oProfile.KYC_Stage = Convert.ToInt32(sqlReader.GetValue(15));
                                oProfile.PlanID = Convert.ToInt32(sqlReader.GetValue(16));
                                oProfile.Status_Login = (STATUS)Convert.ToInt32(sqlReader.GetValue(17));
                                oProfile.Status_KYC = (STATUS)Convert.ToInt32(sqlReader.GetValue(18));
                                oProfile.ReferCode = Convert.ToString(sqlReader.GetValue(19));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                oLogMsg.logMsg("GET_USER_INFO " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oProfile;
        }




        /// <summary>
        /// Writes the non-null address fields of oUserAddr.oUserAddr to the profile's tbl_Users
        /// row. It checks the session first when authentication is enabled, and it only runs the
        /// update after confirming that the row exists.
        /// </summary>
        public Ret_BOOL UPDATE_PROFILE_ADDR_DOB(DIGI_USER_ADDR_IN oUserAddr)
        {
            Ret_BOOL oRet = new Ret_BOOL();
            try
            {
                oRet.Result = false;
                if (oUserAddr == null)
                    return oRet;

                if (oConnection.State != ConnectionState.Open)
                    InitializeDB();

                if (oAuthenticate == ENABLE_DISABLE.ENABLE)
                {
                    // When authentication is enabled, the session key must resolve to the same
                    // login as ProfileId; otherwise the method returns a false result without a
                    // message.
                    AuthenticationAPI.SESSION_RET oRetA = oAuthenticateObj.VALIDATE_USER_SESSION(oUserAddr.Key);
                    if (oUserAddr.ProfileId != oRetA.Login)
                    {
                        oLogMsg.logMsg("UPDATE_PROFILE_ADDR_DOB: Invalid sesson #" + oUserAddr.Key + " " + oRetA.Login.ToString(), LogItemSeverity.ERROR);
                        return oRet;
                    }
                }

                int Count = 0;
                // The existence check lets the method return "does not exist" instead of running
                // an update that would touch zero rows.
                string strSQL = "Select count(*) from tbl_Users with (nolock) where ProfileId = @ProfileID ";
                using (SqlCommand sqlCheck = new SqlCommand(strSQL, oConnection))
                {
                    sqlCheck.Parameters.Add("@ProfileID", oUserAddr.ProfileId);
                    using (SqlDataReader sqlReader = sqlCheck.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            if (!sqlReader.IsDBNull(0))
                                Count = Convert.ToInt32(sqlReader.GetValue(0));
                        }
                    }
                }


                if (Count > 0)
                {
                    // The SET clause lists only the fields that are not null, so null fields keep
                    // their stored values.
                    string cmd_Str = "Update tbl_Users set ";

                    if (oUserAddr.oUserAddr.Address != null)
                        cmd_Str += " [Addr] = @Addr";

                    if (oUserAddr.oUserAddr.City != null)
                        cmd_Str += ", [City] = @City";

                    if (oUserAddr.oUserAddr.State != null)
                        cmd_Str += ", [State] = @State";

                    if (oUserAddr.oUserAddr.Country != null)
                        cmd_Str += ", [Country] = @Country";

                    if (oUserAddr.oUserAddr.Zipcode != null)
                        cmd_Str += ", [ZipCode] = @Zipcode";

                    // Every field after Address starts with a comma. If Address is null but City
                    // is set, "set , [City] = @City" becomes "set [City] = @City".
                    cmd_Str = cmd_Str.Replace("set , ", "set ");
                    cmd_Str += " where [ProfileId] = @ProfileID ";

                    using (SqlCommand objSql = new SqlCommand(cmd_Str, oConnection))
                    {
                        // Parameters are added under the same null checks as the clause, so each
                        // placeholder in the SQL has a matching parameter.
                        if (oUserAddr.oUserAddr.Address != null)
                            objSql.Parameters.Add("@Addr", oUserAddr.oUserAddr.Address);

                        if (oUserAddr.oUserAddr.City != null)
                            objSql.Parameters.Add("@City", oUserAddr.oUserAddr.City);

                        if (oUserAddr.oUserAddr.State != null)
                            objSql.Parameters.Add("@State", oUserAddr.oUserAddr.State);

                        if (oUserAddr.oUserAddr.Country != null)
                            objSql.Parameters.Add("@Country", oUserAddr.oUserAddr.Country);

                        if (oUserAddr.oUserAddr.Zipcode != null)
                            objSql.Parameters.Add("@Zipcode", oUserAddr.oUserAddr.Zipcode);



                        objSql.Parameters.Add("@ProfileID", oUserAddr.ProfileId);
                        objSql.ExecuteNonQuery();
                    }
                    // Success is reported once the update has run, without checking how many rows
                    // it changed.
                    oRet.Result = true;
                    oRet.MSG_USER = "Your address been updated successfully ";
                }
                else
                {
                    oRet.MSG_USER = "This profile does not exists";
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the SQL built above, replaces the message with
                // this failure text, and Result stays false.
                oRet.MSG_USER = "Failed to update user address";
                oLogMsg.logMsg("UPDATE_PROFILE_ADDR: " + ex.Message.ToString(), LogItemSeverity.ERROR);
            }
            return oRet;
        }
        #endregion



    }
}
