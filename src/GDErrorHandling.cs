/*
 * Turns an exception from the authentication or upload step into an integer return code and writes
 * the details to the given LOG. The two public entry points differ only in the mode they pass to
 * one shared private method. That mode changes the result for configuration errors and for HTTP
 * 403 and 400 carried by a WebException. The method first checks the outer exception for token,
 * Google API, configuration and one WebException case, then falls back to the innermost exception
 * and sorts it by type, WebException status and HTTP status. Many codes are a GDUploadMain
 * category constant plus the HTTP status number.
 */
using Google;
using Google.Apis.Auth.OAuth2.Responses;
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Configuration;
using System.Security.Principal;
using System.Security.Authentication;

namespace GDUploadExec
{
    class GDErrorHandling
    {
        /// <summary>
        /// Mode flags passed to ErrorHandring; they are only compared for equality, so only their
        /// being distinct matters.
        /// </summary>
        private const int FuncModeAuth = 0;
        private const int FuncModeUpload = 1;

        // For Authenticating
        public GDErrorHandling()
        {
        }
        /// <summary>
        /// Use for the authentication step: a ConfigurationErrorsException can then give the
        /// guest-account code, and a 403 inside a WebException gives CODE_ERROR_LOGIN.
        /// </summary>
        public int ErrorHandringforAuth(Exception e, LOG log)
        {
            return ErrorHandring(e, log, FuncModeAuth);
        }


        // For Uploading
        public int ErrorHandringforUpload(Exception e, LOG log)
        {
            // Use for the upload step: a 400 inside a WebException then maps to the disk-full
            // category instead of a client request error.
            return ErrorHandring(e, log, FuncModeUpload);
        }

        /// <summary>
        /// The first matching rule wins, so the order of the checks matters: outer exception types
        /// are tested before the innermost one is examined.
        /// </summary>
        private int ErrorHandring(Exception e, LOG log, int funcMode)
        {
            int rc = 0x000000;

            // A token failure returns a fixed code straight away, without looking at inner
            // exceptions or logging the message.
            if (e is TokenResponseException)
            {
                log.writeError("TokenResponseException occurred.");
                rc = 0x02000191;
                return rc;
            }

            if (e is GoogleApiException)
            {
                log.writeError("GoogleApiException occurred.");

                GoogleApiException gae = (GoogleApiException)e;
                // A status of 0 means the exception carries no HTTP status, so the category code
                // is returned without any status added.
                if (gae.HttpStatusCode == 0)
                {
                    // proably no network connection
                    rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                    log.writeError("msg=" + gae.Message);
                    return rc;
                }

                // Unlike the WebException path below, this switch does not use funcMode. For
                // example, a 403 gives CODE_ERROR_CL_REQUEST + 403 in both modes, and a 400 always
                // gives CODE_ERROR_SV_DISKFULL + 400.
                switch (gae.HttpStatusCode)
                {
                    case HttpStatusCode.Forbidden:
                        rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                        rc += (int)gae.HttpStatusCode;
                        log.writeError(gae.Message);
                        break;
                    case HttpStatusCode.BadRequest:
                        rc = GDUploadMain.CODE_ERROR_SV_DISKFULL;
                        rc += (int)gae.HttpStatusCode;
                        log.writeError(gae.Message);
                        break;
                    case HttpStatusCode.ServiceUnavailable:
                        // This is the only case in the switch that does not add the status number
                        // to the code.
                        rc = GDUploadMain.CODE_ERROR_SV_SERVICE;
                        log.writeError(gae.Message);
                        break;
                    case HttpStatusCode.RequestTimeout:
                    case HttpStatusCode.ProxyAuthenticationRequired:
                        rc = GDUploadMain.CODE_ERROR_SV_REQUEST;
                        rc += (int)gae.HttpStatusCode;
                        log.writeError(gae.Message);
                        break;
                    default:
                        // Other statuses are sorted by range. For example, 502 gives
                        // CODE_ERROR_SV_REQUEST + 502, 404 gives CODE_ERROR_CL_REQUEST + 404, and
                        // 302 gives CODE_ERROR_CL_REQUEST + 302 plus an extra log line.
                        if ((int)gae.HttpStatusCode >= 500)
                        {
                            rc = GDUploadMain.CODE_ERROR_SV_REQUEST;
                            rc += (int)gae.HttpStatusCode;
                            log.writeError(gae.Message);
                        }
                        else if ((int)gae.HttpStatusCode >= 400)
                        {
                            rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                            rc += (int)gae.HttpStatusCode;
                            log.writeError(gae.Message);
                        }
                        else
                        {
                            rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                            rc += (int)gae.HttpStatusCode;
                            log.writeError(gae.Message);
                            log.writeError("other WebException: " + gae.HttpStatusCode);
                        }
                        break;
                }
                return rc;
            }

            // Only a WebException whose direct inner exception is an IOException and whose status
            // is RequestCanceled returns here, with CODE_ERROR_SV_REQUEST + 0xFF. Any other
            // WebException falls through to the innermost-exception checks below.
            if (e is WebException)
            {
                if (e.InnerException != null && e.InnerException is System.IO.IOException)
                {
                    WebException we = (WebException)e;
                    if (we.Status == WebExceptionStatus.RequestCanceled)
                    {
                        rc = GDUploadMain.CODE_ERROR_SV_REQUEST;
                        rc += 0xFF;
                        log.writeError(we.Message);
                        log.writeError("Type = " + e.InnerException.GetType().ToString());
                        return rc;
                    }
                }
            }
            else if (e is ConfigurationErrorsException)
            {
                // The guest-account check runs only in authentication mode. In upload mode a
                // configuration error always becomes the internal code.
                if (funcMode == FuncModeAuth)
                {
                    if (this.IsGuestAccount(log) == true)
                    {
                        rc = GDUploadMain.CODE_ERROR_GUESTACCOUNT;    // AppSetting error + Guest account
                    }
                    else
                    {
                        // The sub-code is combined with a bitwise OR here, while the HTTP status
                        // elsewhere is added with +.
                        rc = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;    // AppSeting error
                    }
                }
                else
                {
                    rc = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;    // AppSeting error
                }
                log.writeError(e.Message);
                return rc;
            }

            // getInner returns e itself when there is no inner exception. So the WebException
            // tested next may be the outer one that fell through above.
            Exception br = getInner(e);
            if (br is System.Net.WebException)
            {
                WebException we = (WebException)br;

                // Connection-level failures all map to CODE_ERROR_CL_NETWORK, with no status
                // number added to the code.
                switch (we.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.RequestCanceled:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.SecureChannelFailure:
                    case WebExceptionStatus.ProxyNameResolutionFailure:
                    case WebExceptionStatus.Timeout:
                    case WebExceptionStatus.RequestProhibitedByProxy:
                        rc = GDUploadMain.CODE_ERROR_CL_NETWORK;
                        log.writeError("Status=" + we.Status + "msg=" + we.Message);
                        break;

                    case WebExceptionStatus.ProtocolError:
                        // A ProtocolError means a server response was received, and its HTTP
                        // status decides the code below.
                        HttpWebResponse errResp = (HttpWebResponse)we.Response;
                        switch (errResp.StatusCode)
                        {
                            case HttpStatusCode.Forbidden:
                                // In authentication mode a 403 counts as a login failure and is
                                // logged as a warning rather than an error.
                                if (funcMode == FuncModeAuth)
                                {
                                    rc = GDUploadMain.CODE_ERROR_LOGIN;
                                    log.writeWarning("authentication error");
                                }
                                else
                                {
                                    rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                                    rc += (int)errResp.StatusCode;
                                    log.writeError(we.Message);
                                }
                                break;
                            case HttpStatusCode.BadRequest:
                                // For example, a 400 during upload gives CODE_ERROR_SV_DISKFULL +
                                // 400, while a 400 during authentication gives
                                // CODE_ERROR_CL_REQUEST + 400.
                                if (funcMode == FuncModeUpload)
                                {
                                    rc = GDUploadMain.CODE_ERROR_SV_DISKFULL;
                                    rc += (int)errResp.StatusCode;
                                    log.writeError(we.Message);
                                }
                                else
                                {
                                    rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                                    rc += (int)errResp.StatusCode;
                                    log.writeError(we.Message);
                                }
                                break;
                            case HttpStatusCode.ServiceUnavailable:
                                rc = GDUploadMain.CODE_ERROR_SV_SERVICE;
                                log.writeError(we.Message);
                                break;
                            case HttpStatusCode.RequestTimeout:
                            case HttpStatusCode.ProxyAuthenticationRequired:
                                rc = GDUploadMain.CODE_ERROR_SV_REQUEST;
                                rc += (int)errResp.StatusCode;
                                log.writeError(we.Message);
                                break;
                            default:
                                // These are the same range rules as the GoogleApiException default
                                // case, applied to the response status.
                                if ((int)errResp.StatusCode >= 500)
                                {
                                    rc = GDUploadMain.CODE_ERROR_SV_REQUEST;
                                    rc += (int)errResp.StatusCode;
                                    log.writeError(we.Message);
                                }
                                else if ((int)errResp.StatusCode >= 400)
                                {
                                    rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                                    rc += (int)errResp.StatusCode;
                                    log.writeError(we.Message);
                                }
                                else
                                {
                                    rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                                    rc += (int)errResp.StatusCode;
                                    log.writeError(we.Message);
                                    log.writeError("other WebException: " + errResp.StatusCode);
                                }
                                break;
                        }
                        break;

                    default:
                        // Any WebException status not listed above gets the plain client request
                        // code without a status number.
                        rc = GDUploadMain.CODE_ERROR_CL_REQUEST;
                        log.writeError("Status=" + we.Status + "msg=" + we.Message);
                        break;
                }
            }
            else if (br is OutOfMemoryException)
            {
                // Running out of memory anywhere in the chain gets its own code, regardless of
                // mode.
                rc = GDUploadMain.CODE_ERROR_MEMORY;
                log.writeError(br.Message);
            }
            else if (br is SocketException)
            {
                SocketException se = (SocketException)br;
                rc = GDUploadMain.CODE_ERROR_CL_NETWORK;
                log.writeError(se.Message);
                // The socket's numeric error code is logged next to the message to help tell
                // network failures apart.
                log.writeError("SocketErrorCode=" + se.ErrorCode);
            }
            else if (br is AuthenticationException || br is InvalidCredentialException)
            {
                // Authentication and credential failures at the innermost level are counted as
                // network errors, not login errors.
                rc = GDUploadMain.CODE_ERROR_CL_NETWORK;
                log.writeError(br.Message);
                log.writeError("Type = " + br.GetType().ToString());
            }
            else if (br is FileLoadException)
            {
                rc = GDUploadMain.CODE_ERROR_LOAD_ASSEMBLY;
                log.writeError(br.Message);
                log.writeError("Type = " + br.GetType().ToString());
                // The name of the file that failed to load is logged along with the message and
                // type.
                log.writeError("File load failed. Filename=" + ((FileLoadException)br).FileName);
            }
            else
            {
                // Anything not recognised gets the same internal code as a configuration error,
                // and its type is logged to tell the cases apart.
                rc = GDUploadMain.CODE_ERROR_INTERNAL | GDUploadMain.CODE_SUB_INTERNAL_ETC;
                log.writeError(br.Message);
                log.writeError("Type = " + br.GetType().ToString());
            }
            return rc;
        }

        /// <summary>
        /// Follows the InnerException chain recursively to its end. For example, if A wraps B and B
        /// wraps C, the result is C.
        /// </summary>
        private Exception getInner(Exception e)
        {
            Exception r = e;

            if (e.InnerException != null)
            {
                r = getInner(e.InnerException);
            }
            return r;
        }

        /// <summary>
        /// Builds the well-known Guest SID from the current user's account domain SID and compares
        /// it with the user's own SID. Any exception along the way is logged and treated as not a
        /// guest.
        /// </summary>
        private bool IsGuestAccount(LOG log)
        {
            try
            {
                WindowsIdentity current = WindowsIdentity.GetCurrent();
                SecurityIdentifier machineSid = current.User.AccountDomainSid;
                SecurityIdentifier guestSid = new SecurityIdentifier(WellKnownSidType.AccountGuestSid, machineSid);
                if (guestSid.Equals(current.User))
                {
                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                log.writeError(e.Message);
                return false;
            }
        }

    }
}
