/*
 * Wallet account calls and manual withdrawal requests for the partial Bravifen class. The
 * account-type and ledger calls pass straight through to oWalletAPI. The withdrawal methods check
 * the user session when oAuthenticate is enabled and write rows through the shared oConnection,
 * calling InitializeDB first if it is not open. They read user data from the ht_User_Info,
 * ht_User_Accounts and ht_User_Pkg caches and queue a confirmation email through oMailer.
 * MAKE_WITHDRAW_REQ_v2 debits the wallet or the MT5 account before it records the request, and its
 * catch block pays the amount back if the insert did not happen. The two readers return rows of
 * tbl_WDraw_Manual_Req2, either for one client or paged and filtered for admins.
 */
using System;
namespace Bravifen{public partial class Bravifen{
public System.Collections.Generic.List<STRUCT_MASTER.CMT_ADM_ACT_TYPE> GET_ADM_ACCOUNT_TYPE(STRUCT_MASTER.CMT_ADM_ACT_TYPE_INFO oCurrency){return oWalletAPI.GET_ADM_ACCOUNT_TYPE(oCurrency);}
public StructNxLib.Ret_BOOL DEL_ADM_ACCOUNT_TYPE(STRUCT_MASTER.CMT_PARAM_INFO oParam){return oWalletAPI.DEL_ADM_ACCOUNT_TYPE(oParam);}
public STRUCT_MASTER.CMT_USER_LEDGER_ADM_ALL GET_ADM_LEDGER_BY_TAG(STRUCT_MASTER.WLT_FILTER_INFO oFilter){return oWalletAPI.GET_ADM_LEDGER_BY_TAG(oFilter);}
/// <summary>
/// The wallet cache for the request's profile is synced only when the API returns a positive
/// AccountNo, so a failed open leaves the cache as it was.
/// </summary>
public STRUCT_MASTER.CMT_ACCOUNT_INFO OPEN_AN_ACCOUNT(STRUCT_MASTER.CMT_OPEN_ACCOUNT oAccountReq){STRUCT_MASTER.CMT_ACCOUNT_INFO oRet = oWalletAPI.OPEN_AN_ACCOUNT(oAccountReq);if(oRet.AccountNo > 0)SYNC_WALLET_CACHE(oAccountReq.Profile);return oRet;}
/// <summary>
/// Records a pending withdrawal row and emails the user; no balance is checked or moved here.
/// Result is set to true right after the insert, and the catch only logs, so an exception later in
/// the mail steps still returns Result true with the success message.
/// </summary>
public StructNxLib.Ret_BOOL MAKE_WITHDRAW_REQ(StructCRMLib.WDRAW_REQ_ADD oWithdraw){StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();try{oRet.Result =false;if(oWithdraw == null)return oRet;
if(oConnection.State != System.Data.ConnectionState.Open)InitializeDB();
if(oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE){AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oWithdraw.Key);
// The session login must equal the requested UserID; otherwise the call logs and returns with
// Result false.
if(oWithdraw.oReq.UserID != oSession.Login){oLogMsg.logMsg("MAKE_WITHDRAW_REQ: Invalid sesson # " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);return oRet;}
}
// Every new request is stored with Amount_WDraw 0, status PENDING and a UTC creation time, and it
// gets a fresh reference from GENERATE_REFERENCE.
int intAmountWDraw = 0;int intStatus = (int)StructNxLib.STATUS.PENDING;System.DateTime dtTime = System.DateTime.Now.ToUniversalTime();
string strRef = GENERATE_REFERENCE();
// The reserve fields default to empty strings so that no SQL parameter gets a null value, which
// SqlClient would treat as a parameter that was not supplied.
string strReserve1 = "";string strReserve2 = "";string strReserve3 = "";string strReserve4 = "";string strReserve5 = "";string strReserve6 = "";string strReserve7 = "";string strReserve8 = ""; 
if(oWithdraw.oReq.Reserve1 != null)strReserve1 = oWithdraw.oReq.Reserve1;if(oWithdraw.oReq.Reserve2 != null)strReserve2 = oWithdraw.oReq.Reserve2;
if(oWithdraw.oReq.Reserve3 != null)strReserve3 = oWithdraw.oReq.Reserve3;if(oWithdraw.oReq.Reserve4 != null)strReserve4 = oWithdraw.oReq.Reserve4;
if(oWithdraw.oReq.Reserve5 != null)strReserve5 = oWithdraw.oReq.Reserve5;if(oWithdraw.oReq.Reserve6 != null)strReserve6 = oWithdraw.oReq.Reserve6;
if(oWithdraw.oReq.Reserve7 != null)strReserve7 = oWithdraw.oReq.Reserve7;if(oWithdraw.oReq.Reserve8 != null)strReserve8 = oWithdraw.oReq.Reserve8;
string strQ = "insert into tbl_WDraw_Manual_Req ([Source],[UserID], [Amount], [Amount_WDraw], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [Reserve8], [Status], [CreatedOn],[Reference])"; 
strQ += "values(@Source,@UserID,@Amount,@Amount_WDraw,@Reserve1,@Reserve2,@Reserve3,@Reserve4,@Reserve5,@Reserve6,@Reserve7,@Reserve8,@Status,@dtTime,@Reference)";
using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(strQ, oConnection)){cmd.Parameters.Add("@Source", oWithdraw.oReq.Source);
cmd.Parameters.Add("@UserID", oWithdraw.oReq.UserID);cmd.Parameters.Add("@Amount", oWithdraw.oReq.Amount);
cmd.Parameters.Add("@Amount_WDraw",  intAmountWDraw);cmd.Parameters.Add("@Reserve1",  strReserve1);cmd.Parameters.Add("@Reserve2",  strReserve2);
cmd.Parameters.Add("@Reserve3",  strReserve3);cmd.Parameters.Add("@Reserve4",  strReserve4);
cmd.Parameters.Add("@Reserve5",  strReserve5);cmd.Parameters.Add("@Reserve6",  strReserve6);
cmd.Parameters.Add("@Reserve7",  strReserve7);cmd.Parameters.Add("@Reserve8",  strReserve8);
cmd.Parameters.Add("@Status",  intStatus);cmd.Parameters.Add("@dtTime", dtTime);cmd.Parameters.Add("@Reference",  strRef);cmd.ExecuteNonQuery();
oRet.Result = true;oRet.MSG_USER = "Withdraw added successfully ";
// The profile comes from the ht_User_Info cache without a Contains check, and its Email is the
// only recipient.
StructCRMLib.TRX_PROFILE oProfile = (StructCRMLib.TRX_PROFILE)ht_User_Info[oWithdraw.oReq.UserID];
// The account returned for tag "0" supplies the account number that fills the [#Walletid]
// placeholder of the mail template.
STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAccount = GET_USER_ACCOUNT_BY_TAG_v2(oWithdraw.oReq.UserID, "0");
string strWalletAcc = oAccount.Account;
string strStatus = "";
if(intStatus == (int)StructNxLib.STATUS.PENDING)
strStatus = "PENDING";
// Sources other than the five listed leave strSource empty, so [#SOURCE] is blank in the mail.
string strSource  = "";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.BANK)strSource = "BANK";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.CRYPTO)strSource = "CRYPTO";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.CASH)strSource = "CASH ";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.WALLET)strSource = "WALLET";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.GATEWAY)strSource = "GATEWAY";
// The hashtable keys are template placeholders that the mailer fills for the WALLET_WITHDRAW_REQ
// mail type.
StructNxLib.MAILER_PARAM oParam; oParam = new StructNxLib.MAILER_PARAM();System.Collections.Hashtable htParam = new System.Collections.Hashtable();
htParam.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.WITHDRAW);htParam.Add("[#Walletid]", strWalletAcc);
htParam.Add("[#AMOUNT]", oWithdraw.oReq.Amount);htParam.Add("[#SOURCE]", strSource);htParam.Add("[#STATUS]", strStatus);
oParam.lstTo = new System.Collections.Generic.List<string>();oParam.lstCc = new System.Collections.Generic.List<string>();
oParam.lstBcc = new System.Collections.Generic.List<string>();oParam.lstTo.Add(oProfile.Email);
oParam.htTemplate = htParam;oParam.MailType = "WALLET_WITHDRAW_REQ";oParam.Dealer = 1001;oMailer.MAKE_EMAIL(oParam);}} 
catch(System.Exception e){oLogMsg.logMsg("MAKE_WITHDRAW_REQ: " + e.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);}return oRet;}
/// <summary>
/// Withdrawal with OTP that moves money first and records it afterwards. WLT_ACC selects the
/// source: 1 debits the user's wallet, 2 debits the MT5 trading account given in Account, and any
/// other value processes nothing. blnProcessed is set once funds have left the account and
/// blnRecorded once the row is inserted. The catch uses both flags to decide whether to refund.
/// </summary>
public StructNxLib.Ret_BOOL MAKE_WITHDRAW_REQ_v2(StructCRMLib.WDRAW_REQ_ADD oWithdraw){StructNxLib.Ret_BOOL oRet = new StructNxLib.Ret_BOOL();
string strWalletAcc  = "";string strRef = "";bool blnProcessed = false;bool blnRecorded = false;try{oRet.Result =false;
if(oWithdraw == null)return oRet;if(oConnection.State != System.Data.ConnectionState.Open)InitializeDB();
if(oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE){AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oWithdraw.Key);
if(oWithdraw.oReq.UserID != oSession.Login){oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: Invalid sesson # " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);
return oRet;}}
// A null or empty OTP returns Result false with no message and before any funds move.
if(oWithdraw.OTP == null)return oRet;if(oWithdraw.OTP.Length <= 0)return oRet;
StructNxLib.TDK_VALIDATE_OTP oOtp = new StructNxLib.TDK_VALIDATE_OTP();
// The OTP source follows WLT_ACC (1 is WLT_WITH, 2 is MT5_WITH), so a code issued for one kind of
// withdrawal is checked against that source. Other WLT_ACC values leave Source at its default.
oOtp.Type = StructNxLib.TDK_OTP_TYPE.OTP;if(oWithdraw.oReq.WLT_ACC == 1)oOtp.Source = StructNxLib.TDK_OTP_SOURCE.WLT_WITH;
if(oWithdraw.oReq.WLT_ACC == 2)oOtp.Source = StructNxLib.TDK_OTP_SOURCE.MT5_WITH;
oOtp.Code = oWithdraw.OTP;oOtp.ProfileId = oWithdraw.oReq.UserID;StructNxLib.Ret_BOOL oOtpRet;
oOtpRet = oVerificationAPI.VALIDATE_OTP_v3(oOtp);if(!oOtpRet.Result){oRet.MSG_USER = "Invalid Withdraw Request OTP ";
oRet.Result = false;return oRet;}
int intAmountWDraw = 0;int intStatus = (int)StructNxLib.STATUS.PENDING;System.DateTime dtTime = System.DateTime.Now.ToUniversalTime();
strRef = GENERATE_REFERENCE();
int intUserID = oWithdraw.oReq.UserID;
if(oWithdraw.oReq.WLT_ACC == 1)
{STRUCT_MASTER.CMT_USER_ACCOUNT_INFO oAccount = GET_USER_ACCOUNT_BY_TAG_v2(intUserID, "0");
// The balance check is inclusive. With a balance of 100, a request for 100 passes and a request
// for 100.01 fails.
if(oWithdraw.oReq.Amount <= oAccount.Balance)
{STRUCT_MASTER.CMT_TRANS_REQ oReq = new STRUCT_MASTER.CMT_TRANS_REQ();oReq.Amount = oWithdraw.oReq.Amount;
oReq.ReceiptID = "";oReq.Remarks = strRef;oReq.Type = STRUCT_MASTER.CMT_TRANS_TYPE.WITHDRAW;
oReq.SenderID = oAccount.Account;oReq.ReceiptID = "";STRUCT_MASTER.CMT_TRANS_RESP oResp = MAKE_WALLET_TRANS_IT(oReq);
// Success is judged by a non-empty TransRef. An empty one leaves blnProcessed false, so no row is
// written and Result stays false with an empty message.
if(oResp.TransRef.Length > 0){blnProcessed = true;strWalletAcc = oAccount.Account;}
}else{oRet.MSG_USER = "Not enough wallet balance to make withdraw, Your current wallet balance [" + oAccount.Balance.ToString() + "]";
oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: " + oRet.MSG_USER, StructNxLib.LogItemSeverity.ERROR);}}
if(oWithdraw.oReq.WLT_ACC == 2)
{if(ht_User_Accounts.Contains(oWithdraw.oReq.Account))
{StructCRMLib.TRX_PROFILE_ACCOUNT oUserAccount = (StructCRMLib.TRX_PROFILE_ACCOUNT)ht_User_Accounts[oWithdraw.oReq.Account];
if(ht_User_Pkg.Contains(oUserAccount.PlanID))
{StructCRMLib.TRX_ACCOUNT_PKG_GET oPackage  = (StructCRMLib.TRX_ACCOUNT_PKG_GET)ht_User_Pkg[oUserAccount.PlanID];
StructNxLib.MQ_ACCOUNT_INFO oAccount = oMT5Manager.GET_ACCOUNT_INFO(oWithdraw.oReq.Account, oPackage.oPkg.Manager);
// As on the wallet path, an amount equal to the MT5 balance is allowed.
if(oWithdraw.oReq.Amount <= oAccount.Balance){StructNxLib.TRANS_RECEIPT oReceipt = oMT5Manager.MAKE_WITHDRAW_BALANCE(oWithdraw.oReq.Account, 
oWithdraw.oReq.Amount, "Withdraw from CRM #" + strRef, oPackage.oPkg.Manager);
// A positive ticket means the MT5 withdrawal went through; any other value sets a failure message
// and leaves blnProcessed false.
if(oReceipt.Ticket > 0){blnProcessed = true;strWalletAcc = oWithdraw.oReq.Account.ToString();
oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: Withdraw from " + intUserID.ToString() + " :account " + 
oWithdraw.oReq.Account.ToString() + " , Amt: " + oWithdraw.oReq.Amount.ToString(), StructNxLib.LogItemSeverity.INFO);
}else{oRet.MSG_USER = "Failed to make Withdraw from " + intUserID.ToString() + " :account " + oWithdraw.oReq.Account.ToString();
oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: " + oRet.MSG_USER, StructNxLib.LogItemSeverity.INFO);}}else{oRet.MSG_USER = "Not enough wallet balance to make withdraw, Your current wallet balance [" 
+ oAccount.Balance.ToString() + "] and requested withdraw [" + oWithdraw.oReq.Amount.ToString() + "]";
oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: " + oRet.MSG_USER, StructNxLib.LogItemSeverity.INFO);}
}else{oRet.MSG_USER = "Invalid account package information ";oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: "
 + oRet.MSG_USER, StructNxLib.LogItemSeverity.INFO);}
}else{oRet.MSG_USER = "Invalid account ";oLogMsg.logMsg("MAKE_WITHDRAW_REQ_v2: " + oRet.MSG_USER, StructNxLib.LogItemSeverity.INFO);}
}
// Only a completed debit gets recorded. Every failing branch above has already set MSG_USER and
// leaves Result false.
if(blnProcessed)
{string strReserve1 = "";string strReserve2 = "";string strReserve3 = "";string strReserve4 = "";string strReserve5 = "";
string strReserve6 = "";string strReserve7 = "";string strReserve8 = ""; 
if(oWithdraw.oReq.Reserve1 != null)strReserve1 = oWithdraw.oReq.Reserve1;
if(oWithdraw.oReq.Reserve2 != null)strReserve2 = oWithdraw.oReq.Reserve2;
if(oWithdraw.oReq.Reserve3 != null)strReserve3 = oWithdraw.oReq.Reserve3;
if(oWithdraw.oReq.Reserve4 != null)strReserve4 = oWithdraw.oReq.Reserve4;
if(oWithdraw.oReq.Reserve5 != null)strReserve5 = oWithdraw.oReq.Reserve5;
if(oWithdraw.oReq.Reserve6 != null)strReserve6 = oWithdraw.oReq.Reserve6;
if(oWithdraw.oReq.Reserve7 != null)strReserve7 = oWithdraw.oReq.Reserve7;
if(oWithdraw.oReq.Reserve8 != null)strReserve8 = oWithdraw.oReq.Reserve8; 
// Unlike MAKE_WITHDRAW_REQ, this writes to tbl_WDraw_Manual_Req2, which also keeps the WLT_ACC
// selector (in WLT_BAL) and the debited Account.
string strQ = "insert into tbl_WDraw_Manual_Req2 ([Source],[UserID], [Amount], [Amount_WDraw], [Reserve1], [Reserve2], [Reserve3], [Reserve4], ";
strQ += "[Reserve5], [Reserve6], [Reserve7], [Reserve8], [Status], [CreatedOn],[Reference], [WLT_BAL], [Account])";
strQ += "values(@Source,@UserID,@Amount,@Amount_WDraw,@Reserve1,@Reserve2,@Reserve3,@Reserve4,@Reserve5,@Reserve6,";
strQ += "@Reserve7,@Reserve8,@Status,@dtTime,@Reference, @WLT_BAL, @Account)";
using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(strQ, oConnection)){
cmd.Parameters.Add("@WLT_BAL", oWithdraw.oReq.WLT_ACC);cmd.Parameters.Add("@Account", oWithdraw.oReq.Account);
cmd.Parameters.Add("@Source", oWithdraw.oReq.Source);cmd.Parameters.Add("@UserID", oWithdraw.oReq.UserID);
cmd.Parameters.Add("@Amount", oWithdraw.oReq.Amount);cmd.Parameters.Add("@Amount_WDraw",  intAmountWDraw);
cmd.Parameters.Add("@Reserve1",  strReserve1);cmd.Parameters.Add("@Reserve2",  strReserve2);
cmd.Parameters.Add("@Reserve3",  strReserve3);cmd.Parameters.Add("@Reserve4",  strReserve4);
cmd.Parameters.Add("@Reserve5",  strReserve5);cmd.Parameters.Add("@Reserve6",  strReserve6);
cmd.Parameters.Add("@Reserve7",  strReserve7);cmd.Parameters.Add("@Reserve8",  strReserve8);
// blnRecorded is set immediately after the insert, so a failure while building or sending the mail
// does not trigger the refund in the catch.
cmd.Parameters.Add("@Status",  intStatus);cmd.Parameters.Add("@dtTime", dtTime);cmd.Parameters.Add("@Reference",  strRef);cmd.ExecuteNonQuery();blnRecorded = true;
string strStatus = "";if(intStatus == (int)StructNxLib.STATUS.PENDING)strStatus = "PENDING";string strSource = "";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.BANK)strSource = "BANK";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.CRYPTO)strSource = "CRYPTO";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.CASH)strSource = "CASH ";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.WALLET)strSource = "WALLET";
if(oWithdraw.oReq.Source == StructCRMLib.DEPT_SOURCE_INDEX.GATEWAY)strSource = "GATEWAY";
// Mail is sent only when the profile is cached. Result becomes true whether or not the mail went
// out.
if(ht_User_Info.Contains(oWithdraw.oReq.UserID))
{StructCRMLib.TRX_PROFILE oProfile = (StructCRMLib.TRX_PROFILE)ht_User_Info[oWithdraw.oReq.UserID];
StructNxLib.MAILER_PARAM oParam; oParam = new StructNxLib.MAILER_PARAM();System.Collections.Hashtable htParam = new System.Collections.Hashtable();
htParam.Add("[#TRANS_TYPE]", STRUCT_MASTER.CMT_TRANS_TYPE.WITHDRAW);htParam.Add("[#Walletid]", strWalletAcc);
htParam.Add("[#AMOUNT]", oWithdraw.oReq.Amount);htParam.Add("[#SOURCE]", strSource);htParam.Add("[#STATUS]", strStatus);
oParam.lstTo = new System.Collections.Generic.List<string>();oParam.lstCc = new System.Collections.Generic.List<string>();
oParam.lstBcc = new System.Collections.Generic.List<string>();oParam.lstTo.Add(oProfile.Email);
oParam.htTemplate = htParam;oParam.MailType = "WALLET_WITHDRAW_REQ";
oParam.Dealer = 1001;oMailer.MAKE_EMAIL(oParam);}oRet.Result = true;oRet.MSG_USER = "Withdraw added successfully ";
}}}
catch(System.Exception e){oLogMsg.logMsg("MAKE_WITHDRAW_REQ: " + e.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);
// The row was not stored after a wallet debit, so the same amount is sent again under the same
// reference as a CMT_TRANS_MULTI transaction from the same wallet account.
if(blnProcessed && !blnRecorded && oWithdraw.oReq.WLT_ACC == 1)MAKE_WALLET_TRANS_IT(new STRUCT_MASTER.CMT_TRANS_REQ{Amount = oWithdraw.oReq.Amount, ReceiptID = "", Remarks = strRef, Type = STRUCT_MASTER.CMT_TRANS_TYPE.CMT_TRANS_MULTI, SenderID = strWalletAcc});
// For an MT5 debit that was not recorded, the amount is deposited back with a "Refund" remark. The
// manager is found through the same account and package caches that the withdrawal path already
// found.
if(blnProcessed && !blnRecorded && oWithdraw.oReq.WLT_ACC == 2)oMT5Manager.MAKE_DEPOIST_BALANCE(oWithdraw.oReq.Account, oWithdraw.oReq.Amount, "Refund from CRM #" + strRef, ((StructCRMLib.TRX_ACCOUNT_PKG_GET)ht_User_Pkg[((StructCRMLib.TRX_PROFILE_ACCOUNT)ht_User_Accounts[oWithdraw.oReq.Account]).PlanID]).oPkg.Manager);} return oRet;}
/// <summary>
/// Lists a client's rows from tbl_WDraw_Manual_Req2. The profile id arrives as the string Reserve1.
/// A null string converts to 0, while text that is not a number throws and returns an empty list. A
/// value of 0 or less adds no UserID filter, so every row is returned.
/// </summary>
public System.Collections.Generic.List<StructCRMLib.WDRAW_REQ_GET> GET_CLNT_WITHDRAW_REQ_v2(StructCRMLib.TRX_IN_PARAM oParam)
{System.Collections.Generic.List<StructCRMLib.WDRAW_REQ_GET> lstWithdraw = new System.Collections.Generic.List<StructCRMLib.WDRAW_REQ_GET>();
try{if(oConnection.State != System.Data.ConnectionState.Open)InitializeDB();
int intProfileID = System.Convert.ToInt32(oParam.Reserve1);
if(oAuthenticate == StructNxLib.ENABLE_DISABLE.ENABLE){AuthenticationAPI.SESSION_RET oSession = oAuthenticateObj.VALIDATE_USER_SESSION(oParam.Key);
// When authentication is enabled, the session login must equal the parsed profile id, otherwise
// the list comes back empty.
if(intProfileID != oSession.Login){oLogMsg.logMsg("GET_CLNT_WITHDRAW_REQ_v2: Invalid sesson # " + oSession.Login.ToString(), StructNxLib.LogItemSeverity.ERROR);return lstWithdraw;}
}string strQuery = "Select [WD_ID],[Source], [Amount], [Reserve1], [Reserve2], [Reserve3], [Reserve4], [Reserve5], [Reserve6], [Reserve7], [Reserve8], [Status], [CreatedOn],[UserID],[Reference],[WLT_BAL], [Account] from tbl_WDraw_Manual_Req2 ";
if(intProfileID > 0)strQuery +=" where [UserID] = @UserId";
using(System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(strQuery, oConnection)){
if(intProfileID > 0)cmd.Parameters.Add("@UserId", intProfileID);
// The ordinals read below follow the column order of the SELECT. Convert.ToInt32 throws on a NULL
// column, and the catch then returns the rows read so far.
using (System.Data.SqlClient.SqlDataReader rdr = cmd.ExecuteReader()){while (rdr.Read()){if(!rdr.IsDBNull(0)){
StructCRMLib.WDRAW_REQ_GET oWithdraw = new StructCRMLib.WDRAW_REQ_GET();oWithdraw.oReq = new StructCRMLib.WDRAW_REQ_INFO();
oWithdraw.ReqID = Convert.ToInt32(rdr.GetValue(0));oWithdraw.oReq.Source = (StructCRMLib.DEPT_SOURCE_INDEX)Convert.ToInt32(rdr.GetValue(1));
oWithdraw.oReq.Amount = Convert.ToDouble(rdr.GetValue(2));oWithdraw.oReq.Reserve1 = Convert.ToString(rdr.GetValue(3));
oWithdraw.oReq.Reserve2 = Convert.ToString(rdr.GetValue(4));oWithdraw.oReq.Reserve3 = Convert.ToString(rdr.GetValue(5));
oWithdraw.oReq.Reserve4 = Convert.ToString(rdr.GetValue(6));oWithdraw.oReq.Reserve5 = Convert.ToString(rdr.GetValue(7));
oWithdraw.oReq.Reserve6 = Convert.ToString(rdr.GetValue(8));oWithdraw.oReq.Reserve7 = Convert.ToString(rdr.GetValue(9));
oWithdraw.oReq.Reserve8 = Convert.ToString(rdr.GetValue(10));oWithdraw.Status = (StructNxLib.STATUS)Convert.ToInt32(rdr.GetValue(11));
// Dates are returned as strings in the form yyyy-MM-dd HH:mm:ss, for example 2023-04-05 14:03:09.
oWithdraw.CreatedOn = Convert.ToDateTime(rdr.GetValue(12)).ToString("yyyy-MM-dd HH:mm:ss");
oWithdraw.oReq.UserID = Convert.ToInt32(rdr.GetValue(13));oWithdraw.Reference = Convert.ToString(rdr.GetValue(14));oWithdraw.oReq.WLT_ACC = Convert.ToInt32(rdr.GetValue(15));
oWithdraw.oReq.Account = Convert.ToInt64(rdr.GetValue(16));lstWithdraw.Add(oWithdraw);}}}}
}catch(System.Exception e){oLogMsg.logMsg("GET_CLNT_WITHDRAW_REQ " + e.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);} return lstWithdraw;}
/// <summary>
/// Admin listing. It first counts the matching rows, then runs one paged query for each entry of
/// lstProfile and appends their rows in list order. An empty lstProfile gives a Count but no rows.
/// A null filter returns an empty result; a null lstProfile throws and is caught with the count
/// already set.
/// </summary>
public StructCRMLib.WDRAW_REQ_ADM_GET_ALL GET_ADM_WDRAW_REQ_v2(StructCRMLib.ADM_USERID_FILTER oFilter)
{StructCRMLib.WDRAW_REQ_ADM_GET_ALL oWithdraw = new StructCRMLib.WDRAW_REQ_ADM_GET_ALL();oWithdraw.lst_Wdraw = new System.Collections.Generic.List<StructCRMLib.WDRAW_REQ_ADM_GET>();
try {if(oFilter == null)return oWithdraw;if(oConnection.State != System.Data.ConnectionState.Open)InitializeDB();
// A positive ExecID limits both queries to the profile ids that GET_PROFILES_BY_PARTNER returns,
// placed inline in an IN list.
string strPartner = "";int intManager = oFilter.ExecID;if(intManager > 0)
strPartner = GET_PROFILES_BY_PARTNER(intManager);
string strQCnt = "Select count(*) from tbl_WDraw_Manual_Req2 oReq with (nolock),tbl_Users oUser with (nolock) where oReq.[UserID] = oUser.[ProfileId] AND ";
// Both date bounds are exclusive, so a row created exactly at dtFrom or dtTo is left out.
strQCnt += " oReq.CreatedOn > @dtFrom and oReq.CreatedOn < @dtTo  "; 
// Status 1 matches status 1 exactly, status 2 matches every status except 1, and any other value
// adds no status condition.
if(oFilter.Status == 1)
strQCnt += " and oReq.[Status] = @Status";if(oFilter.Status == 2)strQCnt += " and oReq.[Status] not in(1) ";
if(strPartner.Length > 0)strQCnt = strQCnt + " and oReq.[UserID] IN (" + strPartner + ")";
// The profile list narrows the count only when all of its entries are positive. One entry of 0
// counts across all users, for example [5, 0] counts everyone.
if(oFilter.lstProfile.Count > 0 && oFilter.lstProfile.TrueForAll(p => Convert.ToInt32(p) > 0))strQCnt += " and oReq.[UserID] IN (" + string.Join(",", oFilter.lstProfile.ConvertAll(p => Convert.ToInt32(p))) + ")";
using(System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(strQCnt, oConnection)){
if(oFilter.Status == 1)cmd.Parameters.Add("@Status", oFilter.Status); 
cmd.Parameters.Add("@dtFrom", oFilter.dtFrom);cmd.Parameters.Add("@dtTo", oFilter.dtTo);
using (System.Data.SqlClient.SqlDataReader rdr = cmd.ExecuteReader()){if (rdr.Read()){if(!rdr.IsDBNull(0))
oWithdraw.Count = Convert.ToInt32(rdr[0]);}}}
for(int i = 0; i < oFilter.lstProfile.Count;i++)
{int intProfileID = Convert.ToInt32(oFilter.lstProfile[i]);
// ROW_NUMBER numbers rows from 1, newest first, and the outer BETWEEN keeps rows Initial through
// Maxcount. Maxcount is therefore the last row number, not a page size: Initial 21 and Maxcount 40
// return the second page of 20.
string strQ = "SELECT * FROM(SELECT ROW_NUMBER() OVER(ORDER BY oReq.CreatedOn desc) RowNr, oReq.[WD_ID], oReq.[Source], ";
strQ += "oReq.[Amount], oReq.[Reserve1], oReq.[Reserve2], oReq.[Reserve3], oReq.[Reserve4], ";
strQ += " oReq.[Reserve5], oReq.[Reserve6], oReq.[Reserve7], oReq.[Reserve8], oReq.[Status], ";
strQ += "oReq.[CreatedOn], oUser.[First],oUser.[Email],oReq.[Reference],oReq.[UserID], ";
strQ += " oReq.[WLT_BAL], oReq.[Account] ";strQ += " from tbl_WDraw_Manual_Req2 oReq with (nolock),tbl_Users oUser with (nolock) where oReq.[UserID] =oUser.[ProfileId] and ";
strQ += "oReq.CreatedOn > @dtFrom and oReq.CreatedOn < @dtTo";
if(oFilter.Status == 1)strQ += " and oReq.[Status] = @Status";
if(oFilter.Status == 2)strQ += " and oReq.[Status] not in(1) ";
// A profile entry of 0 or less runs that page without a user filter.
if(intProfileID > 0)strQ += " and oReq.UserID =@UserId ";
if(strPartner.Length > 0)strQ = strQ + " and oReq.[UserID] IN (" + strPartner + ")";
strQ = strQ + " ) t WHERE RowNr BETWEEN " + oFilter.Initial.ToString() + " AND " + oFilter.Maxcount.ToString();
using(System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(strQ, oConnection)){
if(oFilter.Status == 1)cmd.Parameters.Add("@Status", oFilter.Status); 
cmd.Parameters.Add("@dtFrom", oFilter.dtFrom);
cmd.Parameters.Add("@dtTo", oFilter.dtTo);if(intProfileID > 0)
cmd.Parameters.Add("@UserId", intProfileID);
using (System.Data.SqlClient.SqlDataReader rdr = cmd.ExecuteReader()){
while (rdr.Read()){if(!rdr.IsDBNull(0)){StructCRMLib.WDRAW_REQ_ADM_GET oWDraw = new StructCRMLib.WDRAW_REQ_ADM_GET();
oWDraw.oGet = new StructCRMLib.WDRAW_REQ_GET();oWDraw.oGet.oReq = new StructCRMLib.WDRAW_REQ_INFO();
oWDraw.oGet.ReqID = Convert.ToInt32(rdr.GetValue(1));oWDraw.oGet.oReq.Source = (StructCRMLib.DEPT_SOURCE_INDEX)Convert.ToInt32(rdr.GetValue(2));
oWDraw.oGet.oReq.Amount = Convert.ToDouble(rdr.GetValue(3));oWDraw.oGet.oReq.Reserve1 = Convert.ToString(rdr.GetValue(4));
oWDraw.oGet.oReq.Reserve2 = Convert.ToString(rdr.GetValue(5));oWDraw.oGet.oReq.Reserve3 = Convert.ToString(rdr.GetValue(6));
oWDraw.oGet.oReq.Reserve4 = Convert.ToString(rdr.GetValue(7));oWDraw.oGet.oReq.Reserve5 = Convert.ToString(rdr.GetValue(8));
oWDraw.oGet.oReq.Reserve6 = Convert.ToString(rdr.GetValue(9));oWDraw.oGet.oReq.Reserve7 = Convert.ToString(rdr.GetValue(10));
oWDraw.oGet.oReq.Reserve8 = Convert.ToString(rdr.GetValue(11));oWDraw.oGet.Status = (StructNxLib.STATUS)Convert.ToInt32(rdr.GetValue(12));
oWDraw.oGet.CreatedOn = Convert.ToDateTime(rdr.GetValue(13)).ToString("yyyy-MM-dd HH:mm:ss");oWDraw.Name = Convert.ToString(rdr.GetValue(14));oWDraw.Email = Convert.ToString(rdr.GetValue(15));
oWDraw.oGet.Reference = Convert.ToString(rdr.GetValue(16));oWDraw.oGet.oReq.UserID = Convert.ToInt32(rdr.GetValue(17));oWDraw.oGet.oReq.WLT_ACC = Convert.ToInt32(rdr.GetValue(18));
oWDraw.oGet.oReq.Account = Convert.ToInt64(rdr.GetValue(19));oWithdraw.lst_Wdraw.Add(oWDraw);}}}}}
}catch(System.Exception e){oLogMsg.logMsg("GET_ADM_WDRAW_REQ_v2: " + e.Message.ToString(), StructNxLib.LogItemSeverity.ERROR);} return oWithdraw;}
}
}
