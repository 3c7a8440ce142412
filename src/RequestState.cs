/*
 * Carries the request into the BeginGetResponse callback as its AsyncState. It also carries the
 * response back to the thread waiting in GetRecipeFiles, which closes it.
 */
using System.Text;
using System.Net;
using System.IO;

namespace LanleVik.Optimum.Enterprise.Helper {
	internal class RequestState {
	    // This class stores the request's state information.
	    private const int BUFFER_SIZE = 1024;
	    internal HttpWebRequest  Request       = null;
	    internal HttpWebResponse Response      = null;
	    internal Stream          StreamResponse= null;
	    internal StringBuilder   RequestData   = new StringBuilder("");
	    internal byte[]          BufferRead  = new byte[BUFFER_SIZE];
	    internal RequestState(HttpWebRequest request) {
	        Request       = request;
	    }
	}
}
