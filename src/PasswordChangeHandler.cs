/*
 * Carries out a mandatory password change on an RFC connection once logon has reported that the
 * password must change. ChangePassword reads and clears the connection's password state. If the
 * application has registered a change callback, it asks that callback for passwords up to ten
 * times and passes each pair to ExecutePasswordChange. ExecutePasswordChange calls the
 * change-password function on the same connection and turns a non-success RETURN into an ABAP
 * exception. Without a callback, it throws only when PASSWORD_CHANGE_ENFORCED is set to true or a
 * nonzero number.
 */
#pragma warning disable 1591

using System;
using System.Reflection;

namespace SAP.Middleware.Connector
{
    /// <summary>
    /// <p>
    /// Class <c>PasswordChangeHandler</c> is a helper class used to 
    /// invoke the password change in internal functions.
    /// 
    /// The password change is invokend lazily, i.e. only
    /// then, when the user is connect and the User-Logon
    /// returned that the password change is mandatory.
    /// 
    /// This class is used due to the requierements imposed
    /// by the SapLogon dialog, especially when connecting
    /// through NWStudio.
    /// </p>
    /// <p>
    /// This class has also been refactord, such that
    /// an application controlled password change will be
    /// invoked only once per session.
    /// </p>
    /// </summary>
    internal class PasswordChangeHandler
    {
        /// <summary>
        /// Hold the pair most recently supplied by the callback. They are reset to empty at the
        /// start of each retry round and read back through the properties when
        /// onPasswordChangedCallback is notified.
        /// </summary>
        private string newPassword = "";
        private string password = "";

        internal PasswordChangeHandler()
        {
        }

        internal string NewPassword
        {
            get { return newPassword; }
        }

        internal string OldPassword
        {
            get { return password; }
        }

        /// <summary>
        /// Only the initial, expired and rules-enforced states demand a change; every other state,
        /// such as ChangePasswordNotRequired, gives false.
        /// </summary>
        internal static bool IsPasswordChangeEnforced(PasswordState pwState)
        {
            return (pwState == PasswordState.PasswordInitial ||
                    pwState == PasswordState.PasswordExpired ||
                    pwState == PasswordState.PasswordRulesEnforced);
        }

        /// <summary>
        /// Return a short description of the password state <c>pwState</c>
        /// returned by PasswordStateEnum();
        /// </summary>
        /// <param name="pwState">password state</param>
        /// <returns>description</returns>
        internal static string GetReasonByPasswordState(PasswordState pwState)
        {
            string reason;

            switch (pwState)
            {
                case PasswordState.PasswordInitial:
                    reason = "password is initial";
                    break;
                case PasswordState.PasswordExpired:
                    reason = "password is expired";
                    break;
                case PasswordState.PasswordRulesEnforced:
                    reason = "password does not conform to current security policy";
                    break;
                default:
                    // Any other state is concatenated into the text, so the message shows the enum
                    // member's name.
                    reason = "unknown -- password state is " + pwState;
                    break;
            }

            return reason;
        }

        private void ExecutePasswordChange(string user, string password, string newPassword, bool resetHeader, RfcConnection conn)
        {
            RfcFunction fun = new RfcFunction(RfcDestination.fmSUsrUserChangePasswordRfc);
            fun.SystemFunction = true;
            fun.KeepRfcServerContext = true;
            // The code below reads the outcome from the RETURN structure rather than relying on
            // thrown function exceptions.
            fun.SetValue("BNAME", user);
            fun.SetValue("PASSWORD", password);
            fun.SetValue("NEW_PASSWORD", newPassword);
            fun.SetValue("USE_NEW_EXCEPTION", 1);
            fun.SetValue("USE_BAPI_RETURN", 1);
            // The busy flag is saved so the finally block can restore it. Scrambling is switched
            // on for this call only and is always set back to false, not to its earlier value.
            bool oldCBusy = conn.control.busy;
            try
            {
                conn.control.busy = false;
                conn.control.scrambleParameters = true;
                // Clearing both header flags makes this call write the communication headers
                // again. ChangePassword passes false after its first ABAP failure, so this reset
                // happens at most on the first attempt.
                if (resetHeader) {// must reset communication header 
                    conn.control.comHeaderWritten = false;
                    conn.control.headerWritten = false;
                }
                fun.RfcCallReceive(conn);

                IRfcStructure returnStruct = fun.GetStructure("RETURN");
                string type = (string)returnStruct.GetValue("TYPE");

                // A null TYPE is treated like "S", meaning success. Any other type, for example
                // "E", becomes an exception carrying the message ID, number and four message
                // variables.
                if ((type != null) && (!type.Equals("S")))
                {
                    string id = (string)returnStruct.GetValue("ID");
                    string number = (string)returnStruct.GetValue("NUMBER");
                    string message_v1 = (string)returnStruct.GetValue("MESSAGE_V1");
                    string message_v2 = (string)returnStruct.GetValue("MESSAGE_V2");
                    string message_v3 = (string)returnStruct.GetValue("MESSAGE_V3");
                    string message_v4 = (string)returnStruct.GetValue("MESSAGE_V4");

                    throw new RfcAbapException("PASSWORD_NOT_CHANGED", "", type, id, number, message_v1, message_v2, message_v3, message_v4);
                }
            }
            catch (Exception exc)
            {
                // Errors are logged and rethrown unchanged. The finally block still restores the
                // connection flags.
                RfcTrace.LogError(exc);
                if (RfcUtilities.IsTraceOn(conn.TraceLevel, RfcTracing.FUNCTIONS))
                    RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                throw;
            }
            finally
            {
                conn.control.busy = oldCBusy;
                conn.control.scrambleParameters = false;
            }
        }

        internal void ChangePassword(RfcDestination destination, RfcConfigParameters destParams, RfcConnection conn, bool resetHeader)
        {

            bool traceIsOn = RfcUtilities.IsTraceOn(destination, RfcTracing.REPOSITORIES);
            if (traceIsOn) RfcTrace.BeginApi(MethodInfo.GetCurrentMethod(), MethodInfo.GetCurrentMethod(), new object[] { destination });
            string passwordChangeEnforced = string.Empty;
            // The reason must be read before the next line overwrites the state, or the message
            // would always describe ChangePasswordNotRequired.
            string reason = GetReasonByPasswordState(conn.control.pwState);
            conn.control.pwState = PasswordState.ChangePasswordNotRequired;

            // This exception tells the callback why it is being asked. Later rounds replace it
            // with the previous failure, so the callback always sees the latest problem.
            Exception exception = new RfcLogonException("Password must be changed: " + reason);
            try
            {
                if (RfcDestination.passwordChangeCallback != null)
                {
                    // The attributes are filled once from the connection and reused in every
                    // callback round.
                    RfcSystemAttributes attr = new RfcSystemAttributes();
                    conn.SetAttributeValues(attr);
                    const uint MAX_PASSWD_RETRY = 10;

                    // A round whose passwords come back empty still counts, so ten empty answers
                    // exhaust the loop without calling the backend.
                    for (UInt32 cnt = 0; cnt < MAX_PASSWD_RETRY; cnt++)
                    {
                        password = "";
                        newPassword = "";

                        RfcDestination.passwordChangeCallback(attr, out password, out newPassword, exception);

                        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(newPassword))
                        {
                            exception = new RfcInvalidParameterException("Invalid password or invalid new password provided.");
                            continue;
                        }
                        try
                        {
                            ExecutePasswordChange(conn.control.user, password, newPassword, resetHeader, conn);
                            // Both parameter collections get the new password so that the next
                            // logon attempt uses it.
                            destination.AllParameters["PASSWD"] = newPassword;
                            destination.ConfigurationParameters["PASSWD"] = newPassword;

                            // Exceptions from the notification callback are only logged, so a
                            // faulty listener cannot hide a change that has already succeeded.
                            try
                            {
                                if (RfcDestination.onPasswordChangedCallback != null)
                                {
                                    RfcDestination.onPasswordChangedCallback(attr, OldPassword, NewPassword);
                                }
                            }
                            catch (Exception exc)
                            {
                                RfcTrace.LogError("PasswordChangeHandler.passwordChanged {0} threw an exception: {1}",
                                    RfcUtilities.RobustToString(destination), exc);
                            }
                            // Success is reported as a logon exception, so the caller must log on
                            // again. It is not an RfcAbapException, so it leaves the loop at once.
                            throw new RfcLogonException("User password successfully changed in backend system (retry logon with new password)");
                        }
                        catch (RfcAbapException exc)
                        {
                            // Only ABAP-side rejections are retried; any other exception ends the
                            // loop and propagates.
                            resetHeader = false;
                            exception = exc;
                            continue;
                        }
                    }
                    // After ten failed rounds, the last failure is wrapped as the inner exception.
                    throw new RfcLogonException("Changing password failed", exception);
                }
                else // We don't have a passwordChangeCallback
                {
                    // Could be changed easily but SAPLogon GUI dialog would then not be displayed any more
                    // because it checks this flag to decide if a GUI or a console popup should be displayed.
                    bool passwordChangeEnforcedAllowed = false;
                    // "true" in any case, "1" or "-3" enables enforcement; "0", "yes" or a missing
                    // value leaves it off. In that case the method returns normally and no change
                    // is made.
                    if (destParams.TryGetValue("PASSWORD_CHANGE_ENFORCED", out passwordChangeEnforced) 
                        && !string.IsNullOrEmpty(passwordChangeEnforced))
                    {
                        if (passwordChangeEnforced.ToUpper().Equals("TRUE"))
                            passwordChangeEnforcedAllowed = true;
                        else
                        {
                            int val;
                            if (Int32.TryParse(passwordChangeEnforced, out val))
                            {
                                passwordChangeEnforcedAllowed = (val != 0);
                            }//else we stay with false in passwordChangeEnforcedAllowed
                        }
                    }
                    if (passwordChangeEnforcedAllowed)
                    {
                        // The connection is marked not connected before the initial logon
                        // exception is thrown.
                        conn.control.connected = false;
                        throw exception;
                    }
                }
            }
            catch (Exception exc)
            {
                // The trace is ended only when BeginApi ran; the exception is then rethrown as is.
                if (traceIsOn) RfcTrace.EndApi(MethodInfo.GetCurrentMethod(), exc);
                throw;
            }
        }
    }
}
