/*
 * Carries one progress update; Failed starts false unless a caller sets it.
 */
namespace RenviNor.BundleManagementService
{
    public class ProgressReportItem
	{
		public string Title;

		public int Percentage;

		public string Message;

		public bool Failed = false;
	}
}
