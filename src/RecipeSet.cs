using System;

namespace LanleVik.Optimum.Enterprise.Helper {
	/// <summary>
	/// Summary description for RecipeSet.
	/// </summary>
	internal class RecipeSet {
		/// <summary>
		/// Relative name inside the store's import folder; paths that resolve outside it are
		/// skipped.
		/// </summary>
		internal string FileName;
		internal DateTime ActiveDate;
		internal Uri Location;
	}
}
