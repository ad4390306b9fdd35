namespace BraviVex.Storage;

/// <summary>
/// Folder where messages are stored.
/// </summary>
public enum MessageFolder
{
	/// <summary>
	/// Values follow declaration order; inserting members renumbers later ones.
	/// </summary>
	Inbox,
	Sent,
	Trash
}
