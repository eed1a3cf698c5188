// In the form that the settings designer writes: user-scoped settings with their defaults.
namespace LormeDor.Plugin.Front.FBR.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.0.0.0")]
    public sealed partial class AppSettings : global::System.Configuration.ApplicationSettingsBase {

        /// <summary>
        /// Wrapped by ApplicationSettingsBase.Synchronized so that the one shared instance can be
        /// read and written from several threads; it is built once, when the class is first used.
        /// </summary>
        private static AppSettings defaultInstance = ((AppSettings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AppSettings())));

        /// <summary>
        /// Every caller gets the same instance, so a value set through it is seen everywhere in the
        /// process; the tests call Reload on it to drop values that an earlier test set.
        /// </summary>
        public static AppSettings Default {
            get {
                return defaultInstance;
            }
        }

        /// <summary>
        /// User-scoped, like every setting here, so a changed value lasts past a restart only after
        /// Save writes it to the user's config. The setter doesn't check the range: the tests store
        /// 3 and expect the plugin to refuse it.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int qrTextSize {
            get {
                return ((int)(this["qrTextSize"]));
            }
            set {
                this["qrTextSize"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string Token {
            get {
                return ((string)(this["Token"]));
            }
            set {
                this["Token"] = value;
            }
        }

        /// <summary>
        /// Base address of the fiscal service, written without a trailing slash; the tests replace
        /// it with a loopback address on a free port.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("http://localhost:8524")]
        public string urlEndPoint {
            get {
                return ((string)(this["urlEndPoint"]));
            }
            set {
                this["urlEndPoint"] = value;
            }
        }

        /// <summary>
        /// Both tax flags default to False; InvoiceTests works the four combinations through with
        /// numbers.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool PriceIncludesVAT {
            get {
                return ((bool)(this["PriceIncludesVAT"]));
            }
            set {
                this["PriceIncludesVAT"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool CalculateTaxBeforeDiscount {
            get {
                return ((bool)(this["CalculateTaxBeforeDiscount"]));
            }
            set {
                this["CalculateTaxBeforeDiscount"] = value;
            }
        }

        /// <summary>
        /// Defaults to 0; the tests, which leave it at 0, expect fiscal numbers that begin with 0-.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public int POSID {
            get {
                return ((int)(this["POSID"]));
            }
            set {
                this["POSID"] = value;
            }
        }

        /// <summary>
        /// This and the three buyer settings after it default to an empty string.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BuyerNTN {
            get {
                return ((string)(this["BuyerNTN"]));
            }
            set {
                this["BuyerNTN"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BuyerCNIC {
            get {
                return ((string)(this["BuyerCNIC"]));
            }
            set {
                this["BuyerCNIC"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BuyerName {
            get {
                return ((string)(this["BuyerName"]));
            }
            set {
                this["BuyerName"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BuyerPhoneNumber {
            get {
                return ((string)(this["BuyerPhoneNumber"]));
            }
            set {
                this["BuyerPhoneNumber"] = value;
            }
        }

        /// <summary>
        /// The tests overwrite the default with the host's PIN, which PluginHost.AuthenticateByPin
        /// compares with the PIN it is given.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("<ADMIN_PIN>")]
        public string AdminPin {
            get {
                return ((string)(this["AdminPin"]));
            }
            set {
                this["AdminPin"] = value;
            }
        }
    }
}
