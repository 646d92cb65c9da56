/*
 * The USB product ids of the PRO 94x0 bases (vendor 0x0B0E), as the earlier DeviceApi names them:
 * each model's firmware-update (boot loader) id, then its variants.
 */
namespace DeviceApi
{
	public enum DeviceProductIds
	{
		DolphinBootloader = 0x1020,
		DolphinAdvPartNum_3907 = 0x1021,
		DolphinAdvPartNum_3909A = 0x1022,
		DolphinBasic = 0x1023,
		DolphinAdvBootLoader = 0x1040,
		DartbbAdvPartNum_3908 = 0x1041,
		DartbbAdvPartNum_3910 = 0x1042,
		DolphinAdvanced = 0x1043
	}
}
