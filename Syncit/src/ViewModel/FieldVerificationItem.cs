/*
 * Holds a message, an ordering number and an ItemSeverity, all set by the constructor and all
 * publicly writable.
 */
namespace Syncit.ViewModel
{
	public class FieldVerificationItem
	{
		public string Message;
		public int Order;
		public ItemSeverity ItemSeverity;
		public FieldVerificationItem(string message, int order, ItemSeverity itemSeverity)
		{
			Message = message;
			Order = order;
			ItemSeverity = itemSeverity;
		}
	}
}
