/*
 * Plain data carrier for a license record, with every property publicly settable and no
 * validation.
 */
using System;

namespace talriVel.License.LicenseShared
{
	public class LicenseInfo
	{
		public int ProductId { get; set; }
		public string SerialId { get; set; }
		public string ForCustomerName { get; set; }
		public string CreatedOnComputerName { get; set; }
		public string CreatedByUserName { get; set; }
		public DateTime CreatedAt { get; set; }
		/// <summary>
		/// When unset, this defaults to DateTime.MinValue, as does CreatedAt.
		/// </summary>
		public DateTime ValidUntil { get; set; }
		public string ApplicationBasedData { get; set; }		
	}
}
