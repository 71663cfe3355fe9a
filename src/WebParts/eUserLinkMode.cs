namespace UsersADBrowser.WebParts
{
	/// <summary>
	/// User link mode.
	/// </summary>
	public enum eUserLinkMode
	{
		/// <summary>
		/// Link will be opened in dialog window.
		/// </summary>
		DialogWindow,
		/// <summary>
		/// Link will be opened in new page.
		/// </summary>
		Page,
		/// <summary>
		/// Link will be opened in the external page (ExternalPageUrl), in new window.
		/// </summary>
		ExternalPage
	}
}
