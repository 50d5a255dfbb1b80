/*
 * Describes the JSON reply that the provisioning server sends once a device token is done.
 * Json.NET fills only the members marked with JsonProperty, because of the OptIn setting. The
 * password rules arrive as a nested passwordSettings object and are exposed through flat read-only
 * properties, so PollToken can read them next to the account fields.
 */
using System;
using Newtonsoft.Json;

namespace DesktopSoftToken
{
    /// <summary>
    /// Because this is a struct, a reply without passwordSettings leaves every flag false and both
    /// lengths zero, never null.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    struct PasswordSettings
    {
        [JsonProperty("requirePassword")]
        internal bool requirePassword { get; set; }

        [JsonProperty("disablePassword")]
        internal bool disablePassword { get; set; }

        [JsonProperty("numericPassword")]
        internal bool numericPassword { get; set; }

        [JsonProperty("minPasswordLength")]
        internal int minPasswordLength { get; set; }

        [JsonProperty("maxPasswordLength")]
        internal int maxPasswordLength { get; set; }
    }

    [JsonObject(MemberSerialization.OptIn)]
    class ResponseObject
    {
        [JsonProperty("customerId")]
        internal String CustomerId { get; set; }

        [JsonProperty("tokenSerial")]
        internal String tokenSerial { get; set; }

        [JsonProperty("userName")]
        internal String userName { get; set; }

        [JsonProperty("themeVersion")]
        internal String themeVersion { get; set; }

        /// <summary>
        /// When PollToken finds this flag and disablePassword both set, it clears both, so the
        /// password becomes optional.
        /// </summary>
        internal bool requirePassword
        {
            get
            {
                return passwordSettings.requirePassword;
            }
        }

        internal bool disablePassword
        {
            get
            {
                return passwordSettings.disablePassword;
            }
        }

        internal bool numericPassword
        {
            get
            {
                
                return passwordSettings.numericPassword;
            }
        }

        /// <summary>
        /// PollToken raises a value of zero to 1 when requirePassword is set.
        /// </summary>
        internal int minPasswordLength
        {
            get
            {
                return passwordSettings.minPasswordLength;
            }
        }

        internal int maxPasswordLength
        {
            get
            {
                return passwordSettings.maxPasswordLength;
            }
        }

        [JsonProperty("passwordSettings")]
        internal PasswordSettings passwordSettings { get; set; }

        public ResponseObject() { }
    }
}
