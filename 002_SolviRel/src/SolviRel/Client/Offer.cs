/*
 * Holds one host offer: its network endpoint, name, origin and server id.
 */
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
namespace SolviRel.Client {
/// <summary>
/// ToString joins the name and origin with two spaces.
/// </summary>
internal sealed class Offer { internal IPEndPoint Peer; internal string Name; internal string Origin; internal string ServerId; public override string ToString(){return Name+"  "+Origin;} }
}
