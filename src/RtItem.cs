/*
 * A plain holder for four strings: Name, Url, File and Args.
 */
using System.IO;

namespace CyveRen {
    class RtItem { public string Name, Url, File, Args; }
}
