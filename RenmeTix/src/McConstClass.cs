/// <summary>
/// Holds registry key paths under the Wow6432Node branch, each built by concatenating onto the
/// product key or the SystemState key. A private constructor keeps the class from being
/// instantiated.
/// </summary>
public sealed class McConstClass
{
    public const string PRODUCT_REG_KEY_WOW6432_FULL = "Software\\Wow6432Node\\ZenleRen\\MSME\\";
    public const string SYSTEMSTATE_REG_KEY_FULL = PRODUCT_REG_KEY_WOW6432_FULL + "SystemState";
    public const string PROD_LICENSE_REG_KEY_FULL = SYSTEMSTATE_REG_KEY_FULL + "\\License\\MSME";
    public const string AS_LICENSE_REG_KEY_FULL = SYSTEMSTATE_REG_KEY_FULL + "\\License\\antispam";
    public const string TRACE_REG_KEY_FULL = PRODUCT_REG_KEY_WOW6432_FULL + "\\Trace";


	private McConstClass()
	{
	}
}
