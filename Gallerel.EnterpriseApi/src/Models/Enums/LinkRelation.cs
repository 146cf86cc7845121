namespace Gallerel.EnterpriseApi.Models.Enums
{
	/// <summary>
	///  Enum for Link Relation type
	/// </summary>
	public enum LinkRelation
	{
		/// <summary>
		/// The self
		/// </summary>
		Self,
		/// <summary>
		/// The parent
		/// </summary>
		Parent,
		/// <summary>
		/// The creator
		/// </summary>
		Creator
	}
}
