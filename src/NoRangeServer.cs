/*
 * Runs a loopback HTTP server that always answers with the whole body, either a 200 or a 404, and
 * never a partial response. It counts how many requests carry a Range header. Port is valid only
 * after Start. Each connection runs on its own background thread, so the counters are updated with
 * Interlocked.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CyveRen {
internal class NoRangeServer{
    readonly string root; readonly byte[] filesTxt;
    TcpListener l;
    public int Port; public int Requests, RangeRequests;
    public NoRangeServer(string root, byte[] filesTxt){ this.root=root; this.filesTxt=filesTxt; }
    public void Start(){
        // Port 0 lets the operating system pick a free port.
        l=new TcpListener(IPAddress.Loopback,0); l.Start();
        Port=((IPEndPoint)l.LocalEndpoint).Port;
        new Thread(Loop){IsBackground=true}.Start();
    }
    void Loop(){
        while(true){
            TcpClient cl;
            // Any accept failure ends the loop.
            try{ cl=l.AcceptTcpClient(); }catch{ break; }
            new Thread(()=>{ Serve(cl); }){IsBackground=true}.Start();
        }
    }
    void Serve(TcpClient cl){
        try{
            using(cl)
            using(NetworkStream st=cl.GetStream()){
            StringBuilder h=new StringBuilder(); int b;
            while((b=st.ReadByte())>=0){ h.Append((char)b);
                if(h.Length>=4 && h.ToString(h.Length-4,4)=="\r\n\r\n") break;
                // A header block longer than 16384 characters closes the connection with no
                // response.
                if(h.Length>16384) return;
            }
            string req=h.ToString();
            Interlocked.Increment(ref Requests);
            if(req.IndexOf("\r\nRange:",StringComparison.OrdinalIgnoreCase)>=0) Interlocked.Increment(ref RangeRequests);
            string line=req.Split(new[]{"\r\n"},StringSplitOptions.None)[0];
            string[] pp=line.Split(' ');
            // For example, "GET /a%20b/c.bin?x=1 HTTP/1.1" gives "a b/c.bin".
            string rel=pp.Length>1? Uri.UnescapeDataString(pp[1].Split('?')[0]).TrimStart('/') : "";
            Stream body=null; long bl=0;
            if(rel=="files.txt"){ body=new MemoryStream(filesTxt); bl=filesTxt.Length; }
            else {
                string p=Path.GetFullPath(Path.Combine(root,rel.Replace('/','\\')));
                // A resolved path outside root, for example one built with "..", gives a 404. The
                // prefix check only matches when root has no trailing separator.
                if(p.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)&& File.Exists(p))
                { body=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.ReadWrite); bl=body.Length; }
            }
            byte[] head=Encoding.ASCII.GetBytes(
                body==null?"HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"
                :"HTTP/1.1 200 OK\r\nContent-Type: application/octet-stream\r\nContent-Length: "+bl+"\r\nConnection: close\r\n\r\n");
            // A null body is allowed here.
            using(body){
            st.Write(head,0,head.Length);
            if(body!=null) body.CopyTo(st,65536);
            }
            }
        }catch{}
    }
}
}
