
/// <summary>
/// Defines two status enums and the contract for a launcher backend, where every account, purchase,
/// device, release and download operation is a synchronous call returning an ApiResult.
/// </summary>
internal enum LicenseState { Missing, NoDevice, IoError, Corrupt, UnknownKey, BadSignature, WrongProduct, WrongDevice, Expired, Expiring, Active }

internal enum SkState { Good, Absent, Bad, NoLic, UnknownKv, NoDevice, Unwrap, Kcv, Cng }

internal interface ILauncherApi {
    string Name { get; }
    bool IsRealServer { get; }
    bool Demo { get; }
    bool HasDeviceKey { get; }
    ApiResult RequestCode(string email);
    /// <summary>
    /// The consent version defaults to null, so callers may omit it.
    /// </summary>
    ApiResult VerifyCode(string email, string code, string consentVersion = null);
    ApiResult Logout();
    ApiResult Me();
    ApiResult Entitlement();
    ApiResult Orders();
    /// <summary>
    /// The last two parameters default to null and may be left out.
    /// </summary>
    ApiResult Checkout(string plan, string code, string creatorRef, bool autorenew, string consentVersion, string firstChargeDay = null, string firstPriceShown = null);
    ApiResult Quote(string plan, string code, bool asRef);
    ApiResult Plans(); ApiResult Promo(string code);
    ApiResult Devices();
    ApiResult Deactivate(string id);
    ApiResult Activate(ActivateRequest request);
    ApiResult Refresh(string m, string b, string x);
    ApiResult Releases();
    ApiResult DownloadLink(string file);
}
