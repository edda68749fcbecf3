/*
 * Lists four licensable applications; members get the default values 0 through 3 in declared
 * order.
 */
namespace talriVel.License.LicenseShared
{
	public enum LicenseApplication
	{
		VertecMailConnector,
		VertecXmlConnector,
		VertecDMS,
		VertecMailMonkey,
	}
}
