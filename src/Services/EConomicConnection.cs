using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    /// <summary>
    /// Represents a single eConomic account linked to a nopCommerce store.
    /// 
    /// nopCommerce is a multi-store platform: each store has its own StoreId.
    /// </summary>
    public class EConomicConnection
    {
        /// <summary>nopCommerce store this eConomic agreement is linked to.</summary>
        public int StoreId { get; set; }

        /// <summary>Static X-AppSecretToken issued by eConomic for this client application.</summary>
        public string AppSecretToken { get; set; }

        /// <summary>Static X-AgreementGrantToken issued by eConomic for this store's agreement.</summary>
        public string AgreementGrantToken { get; set; }

        /// <summary>Agreement number set in eConomic.</summary>
        public int AgreementNumber { get; set; }

        /// <summary>True for a demo agreement.</summary>
        public bool IsDemo { get; set; }

        /// <summary>True when both static tokens are populated.</summary>
        public bool HasTokens =>
            !string.IsNullOrWhiteSpace(AppSecretToken) &&
            !string.IsNullOrWhiteSpace(AgreementGrantToken);
    }
}
