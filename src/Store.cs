namespace LanleVik.Optimum.Enterprise.Helper {
	/// <summary>
	/// Summary description for Store.
	/// </summary>
	internal class Store {
		/// <summary>
		/// ID is the numeric store_num used in database queries; SID is the string sent to the web
		/// service.
		/// </summary>
		internal int ID;
		internal string SID;
		internal string ImportDir;
	}
}
