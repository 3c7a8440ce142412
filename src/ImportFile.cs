/*
 * Holds one unprocessed ent_import row: StatusUpdater fills it from the database, posts its fields
 * to the service, and sets WasProcessed from the reply before marking it processed.
 */
using System;

namespace LanleVik.Optimum.Enterprise.Helper {
	/// <summary>
	/// Summary description for ImportFile.
	/// </summary>
	internal class ImportFile {
		#region Properties
		internal DateTime ImportDate { get; set; }
		internal string   Hash       { get; set; }
		internal string   Success    { get; set; }
		internal string   Error      { get; set; }
		/// <summary>
		/// Set at construction; used to match the row when it is marked processed.
		/// </summary>
		internal int      StoreNum   { get; private set; }
		internal bool     WasProcessed { get; set; }
		#endregion

		internal ImportFile(int storeNum) {
			StoreNum = storeNum;
		}
	}
}
