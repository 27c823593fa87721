/*
 * Declares a positional record that carries one market card's title, its list of lines, a note,
 * and two flags, FromStore and Preparing.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Mail;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using SkiaSharp;
using ZXing;
using static QRCoder.PayloadGenerator;
using System.Net.NetworkInformation;

namespace JalvaTec
{
    /// <summary>
    /// Preparing defaults to false, so callers can leave it out. Record equality compares the Lines
    /// list by reference, not by its items.
    /// </summary>
    internal sealed record MarketCardView(string Title, List<MarketCardLine> Lines, string Note, bool FromStore, bool Preparing = false);
}
