namespace Gallerel.EnterpriseApi.Models.Enums
{
	/// <summary>
	/// Enum for Link Entity Type
	/// </summary>
	public enum LinkEntityType
	{
		/// <summary>
		/// The file
		/// </summary>
		File,
		/// <summary>
		/// The folder
		/// </summary>
		Folder,
		/// <summary>
		/// The user
		/// </summary>
		User
	}
}
