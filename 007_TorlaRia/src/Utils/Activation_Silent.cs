/*
 * Reads the stored serial number and validates it, then turns it into activation and settings
 * sharing modes. It can also fetch an activation key over the web, check that key and save it to
 * the registry, logging every outcome through the XmlLogger given to the constructor. ValidateKey
 * is called first: it returns the serial and overwrites the inherited forAllUsers field.
 * TryDoSilentActivation then does the network round trip and reports server error codes through
 * ShowServerError.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Interop;

namespace Utils
{
    internal class Activation_Silent : Activation
    {
        /// <summary>
        /// The logger is stored for TryDoSilentActivation and ShowServerError. All other arguments
        /// go straight to the Activation base.
        /// </summary>
        internal Activation_Silent(string productName, int versionMajor, int versionMinor,
            bool forAllUsers, XmlLogger log, bool newRegkeyFormat)
            : base(productName, versionMajor, versionMinor, forAllUsers, newRegkeyFormat)
        {
            this.log = log;
        }

        /// <summary>
        /// Returns false when the serial read by GetSerial(6) fails ValidateSerial. In that case
        /// only the defaults below are returned. It also returns false when UserData rejects the
        /// decoded value, but in that case needActivation and forAllUsers are still computed from
        /// it.
        /// </summary>
        internal bool ValidateKey(out UserResourceShareMode activationMode, out UserResourceShareMode settingsMode, out bool needActivation, UserResourceShareMode def_activationMode, UserResourceShareMode def_settingsMode, out string serial)
        {
            activationMode = def_activationMode;
            settingsMode = def_settingsMode;
            // Defaults are assigned first so every out parameter is set on every path. The serial
            // is handed back whether or not it validates.
            needActivation = true;
            serial = GetSerial(6);

            bool res = true;
            uint u32;
            if (ValidateSerial(serial, out u32))
            {
                // Two fixed decoded values are checked before UserData. The first keeps both
                // default modes. The second forces the shared special-server activation mode and
                // keeps the default settings mode.
                if (u32 == 1128551935u)
                {
                    activationMode = def_activationMode;
                    settingsMode = def_settingsMode;
                }
                else if (u32 == 1128551680u)
                {
                    activationMode = UserResourceShareMode.SingleData_SpecialServerMode;
                    settingsMode = def_settingsMode;
                }
                else
                {
                    // Any other value is read through UserData. Its Activation and Settings modes
                    // are used only if IsValid accepts it.
                    UserData data = new UserData
                    {
                        u32 = u32
                    };

                    if (data.IsValid())
                    {
                        activationMode = data.Activation;
                        settingsMode = data.Settings;
                    }
                    else res = false;
                }

                // Tests only the lowest byte, whichever branch set the modes. A value ending in
                // 0xFF means activation is needed; one ending in 0x00 means it is not.
                needActivation = ((u32 & 0xFF) == 0xFF);
                // Overwrites the inherited flag. For example, SeparateData_NormalMode gives false
                // (per-user activation), while a shared mode gives true.
                forAllUsers = !ActivationForEachUser(activationMode);
                return res;
            }
            else return false;
        }

        /// <summary>
        /// Per-user activation applies to the separate-data normal mode on any system. It applies
        /// to the separate-data special-server mode only on Windows Server. Every other mode means
        /// one activation for all users.
        /// </summary>
        bool ActivationForEachUser(UserResourceShareMode _activationMode)
        {
            if (_activationMode == UserResourceShareMode.SeparateData_NormalMode) return true;
            if (_activationMode == UserResourceShareMode.SeparateData_SpecialServerMode && OSVersionInfo.IsWindowsServer()) return true;

            return false;
        }

        /// <summary>
        /// Returns true only after the server reply passes Check and is written to the registry.
        /// Each failing step logs its own message and returns false.
        /// </summary>
        internal bool TryDoSilentActivation(string serial, string userAgent)
        {
            log.Info("Your Serial Number and Authentication Number are being sent to zenbeZo SIA over the Internet for " + this.productName + " activation. Please refer to Privacy Policy for more information.");
            log.Info("Receiving activation key...");

            var wc = new WebClientEx();
            string res;
            // The URL comes from the base GetUrl. res holds the reply body only when GetFile
            // reports success.
            if (!wc.GetFile(out res, this.GetUrl(), userAgent))
            {
                log.Error("Activation failed. Please check your Internet connection.");
                return false;
            }

            // An OK reply carries the activation key after those two letters. They are stripped so
            // that only the key is checked and saved.
            if (res.Substring(0, 2) == "OK") res = res.Substring(2);
            else
            {
                if (res.Substring(0, 3) == "err")
                {
                    int err;
                    // An err reply carries a one-digit code right after the prefix; err3, for
                    // instance, maps to ServerRC value 3. If that character is not a digit, the
                    // code falls back to 5.
                    if (!int.TryParse(res.Substring(3, 1), out err)) err = 5;// idErrUnknownErr
                    this.ShowServerError((ServerRC)err);
                }
                else
                {
                    this.ShowServerError(ServerRC.idErrUnknownErr);
                }
                log.Warning("Please try to activate " + this.productName + " again with the help of our web form.");
                return false;
            }

            // Only the results ActivationDisabledForThisKey and ActivationAlreadyDone count as
            // success here. Every other result is reported as a bad serial.
            var rc = this.Check(res, 6);
            if (rc != RC.ActivationDisabledForThisKey && rc != RC.ActivationAlreadyDone)
            {
                log.Error("Bad serial number. Please contact our technical support.");
                return false;
            }

            if (!this.SaveActivationKeyToRegistry(res))
            {
                log.Error("Error saving Activation Key. Please contact our technical support.");
                return false;
            }

            log.Ok("Activation successully completed.");
            return true;
        }

        /// <summary>
        /// Each listed server code gets its own message. Anything else, including idErrUnknownErr,
        /// falls to the generic text. The message is logged as an error.
        /// </summary>
        void ShowServerError(ServerRC errcode)
        {
            var msg = "";
            switch (errcode)
            {
                case ServerRC.idErrSerialBlocked:
                    msg = this.productName + " could not be activated because your serial number is not valid.";
                    break;
                case ServerRC.idErrPaymentNotReceived:
                    msg = this.productName + " could not be activated because the payment notification for your serial number has not been received yet." +
                         "Please try again in 30 minutes or try to activate " + this.productName + " with the help of our web form.";
                    break;
                case ServerRC.idErrActLimitExceeded:
                    msg = this.productName + " could not be activated because the activation limit for your serial number has been exceeded.";
                    break;
                case ServerRC.idErrUnexpInputDataFmt:
                    msg = this.productName + " could not be activated because we could not recognise your serial number.";
                    break;
                case ServerRC.idErrUnexpDBErr:
                    msg = this.productName + " could not be activated due to an unexpected database error.";
                    break;
                default:
                    msg = this.productName + " could not be activated due to an unknown server error.";
                    break;
            }

            log.Error(msg);
        }
    }
}
