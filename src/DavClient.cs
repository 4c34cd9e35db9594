using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Teltalor
{
	// Client for the drive's WebDAV part: list, get, put, move and delete. A name
	// that cannot be sent unchanged is refused, never altered. A redirect is
	// followed only for a read, and never with the login. Not thread-safe.
	internal sealed class DavClient : IOdDrive
	{
		/// <summary>
		/// XML namespace of the drive's own properties; the PROPFIND body asks for v:id in it, and
		/// listings are read with the same prefix.
		/// </summary>
		public const string Ns = "https://drive.example/ns";
		readonly string root;
		readonly string[] rootParts;
		readonly string authorization;
		public string ClientId;
		public Func<string, Stream> OpenLocal;
		public int Requests;
		public bool LoginRefused { get; set; }
		static readonly object gate = new object();
		static bool prepared;
		/// <summary>
		/// -1 until an answer carries X-Teltalor-Dav or Level() has asked; any later answer with
		/// that header overwrites it.
		/// </summary>
		int level = -1;
		public int TimeoutMs = 60000;
		public bool Direct = true;

		/// <summary>
		/// Built once and sent with every PROPFIND; a folder's v:id becomes its ETag in PropFind.
		/// </summary>
		static readonly byte[] Ask = Encoding.UTF8.GetBytes(
			"<?xml version=\"1.0\" encoding=\"utf-8\"?><d:propfind xmlns:d=\"DAV:\" xmlns:v=\"" + Ns + "\">"
			+ "<d:prop><d:resourcetype/><d:getcontentlength/><d:getlastmodified/><d:getetag/><v:id/></d:prop></d:propfind>");

		sealed class Answer
		{
			public int Status;
			public string Body;
			public string ETag;
			public string Location;
		}

		public DavClient(string url, string user, string password)
		{
			// Runs before any Uri is built here, so the parser flags are set before the first
			// address is parsed.
			Prepare();
			root = url.TrimEnd('/');
			rootParts = Parts(PathPart(root));
			authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
		}

		// Whether Uri keeps the address as written: trailing dots in a segment,
		// and escaped bytes such as marks and joining characters.
		public static bool KeepsDots()
		{
			// True when Uri leaves a trailing dot on a segment; some parsers drop it, which would
			// name a different file.
			Uri u = new Uri("https://example.invalid/a./b.");
			return u.AbsolutePath == "/a./b.";
		}

		public static bool KeepsMarks()
		{
			// The escaped bytes must survive parsing byte for byte; SameAddress compares decoded
			// bytes, so a change of case in the hex still counts as kept.
			Uri u = new Uri("https://example.invalid/a%E2%80%8Eb/e%CC%81");
			return DavClient.SameAddress(u.AbsolutePath, "/a%E2%80%8Eb/e%CC%81");
		}

		public static void Prepare()
		{
			// Process-wide settings, changed once per process whichever client is made first.
			lock (gate)
			{
				if (prepared) return;
				// TLS 1.2 is added to what the system allows; nothing is turned off.
				try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
				catch (Exception) { }
				// A body goes out at once instead of waiting for a 100 Continue answer first.
				ServicePointManager.Expect100Continue = false;
				// Raised to at least eight connections per host, never lowered.
				if (ServicePointManager.DefaultConnectionLimit < 8)
					ServicePointManager.DefaultConnectionLimit = 8;
				// Reflection is only tried when Uri would rewrite an address. If it fails, Meant
				// still refuses any address Uri would change, so a name is refused rather than
				// sent altered.
				if (!KeepsDots() || !KeepsMarks())
				{
					try
					{
						// Clears the parser flags for http and https that make Uri
						// rewrite an address (dot segments, escaped bytes).
						var getSyntax = typeof(UriParser).GetMethod("GetSyntax",
							System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic);
						var flags = typeof(UriParser).GetField("m_Flags",
							System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
						if (getSyntax != null && flags != null)
						{
							string[] schemes = new[] { "http", "https" };
							for (int i = 0; i < schemes.Length; i++)
							{
								object syntax = getSyntax.Invoke(null, new object[] { schemes[i] });
								int value = Convert.ToInt32(flags.GetValue(syntax))
									& ~(int)0x01000000 & ~(int)0x02000000 & ~(int)0x10000000;
								flags.SetValue(syntax, Enum.ToObject(flags.FieldType, value));
							}
						}
					}
					catch (Exception) { }
				}
				// Set even when the reflection failed, so the attempt is made only once.
				prepared = true;
			}
		}

		// Keeps unreserved characters; encodes everything else per segment.
		static string EncodePart(string part)
		{
			var sb = new StringBuilder();
			byte[] bytes = Encoding.UTF8.GetBytes(part);
			for (int i = 0; i < bytes.Length; i++)
			{
				byte b = bytes[i];
				char ch = (char)b;
				// Compared byte by byte, so every byte of a multi-byte character is escaped: "a b"
				// gives "a%20b", "é" gives "%C3%A9".
				if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9')
					|| ch == '-' || ch == '.' || ch == '_' || ch == '~')
				{
					sb.Append(ch);
				}
				else
				{
					sb.Append('%').Append(b.ToString("X2", CultureInfo.InvariantCulture));
				}
			}
			return sb.ToString();
		}

		public static string Encode(string path)
		{
			if (string.IsNullOrEmpty(path)) return "";
			var sb = new StringBuilder();
			// Slashes stay separators and empty segments stay empty: "a//b" gives "a//b".
			foreach (string part in path.Split('/'))
			{
				if (sb.Length > 0) sb.Append('/');
				sb.Append(EncodePart(part));
			}
			return sb.ToString();
		}

		static int Hex(char ch)
		{
			if (ch >= '0' && ch <= '9') return ch - '0';
			if (ch >= 'a' && ch <= 'f') return ch - 'a' + 10;
			if (ch >= 'A' && ch <= 'F') return ch - 'A' + 10;
			return -1;
		}

		// One segment to its raw bytes: %-codes are decoded, any other
		// character is taken as its UTF-8 bytes.
		static byte[] DecodeBytes(string part)
		{
			var bytes = new System.Collections.Generic.List<byte>(part.Length);
			for (int i = 0; i < part.Length; i++)
			{
				char ch = part[i];
				// A '%' without two hex digits after it is kept as a literal byte, so "%zz"
				// decodes to itself.
				if (ch == '%' && i + 2 < part.Length && Hex(part[i + 1]) >= 0 && Hex(part[i + 2]) >= 0)
				{
					bytes.Add((byte)(Hex(part[i + 1]) * 16 + Hex(part[i + 2])));
					i += 2;
				}
				else if (ch < 0x80)
				{
					bytes.Add((byte)ch);
				}
				else
				{
					// One character, a surrogate pair included, as its UTF-8 bytes.
					int count = Char.IsHighSurrogate(ch) && i + 1 < part.Length
						&& Char.IsLowSurrogate(part[i + 1]) ? 2 : 1;
					bytes.AddRange(Encoding.UTF8.GetBytes(part.Substring(i, count)));
					i += count - 1;
				}
			}
			return bytes.ToArray();
		}

		static string DecodePart(string part)
		{
			return Encoding.UTF8.GetString(DecodeBytes(part));
		}

		string Url(string path, bool folder)
		{
			string e = Encode(path);
			// A folder ends in '/': Url("x y", true) gives root + "/x%20y/".
			return root + (e.Length > 0 ? "/" + e : "") + (folder ? "/" : "");
		}

		static string PathPart(string address)
		{
			string rest = address;
			int scheme = rest.IndexOf("://", StringComparison.Ordinal);
			if (scheme >= 0)
			{
				int slash = rest.IndexOf('/', scheme + 3);
				rest = slash < 0 ? "/" : rest.Substring(slash);
			}
			int q = rest.IndexOf('?');
			if (q >= 0) rest = rest.Substring(0, q);
			return rest;
		}

		// The decoded segments of a path, without leading or trailing slashes.
		static string[] Parts(string path)
		{
			string trimmed = path.Trim('/');
			if (trimmed.Length == 0) return new string[0];
			string[] parts = trimmed.Split('/');
			// Segments are decoded, so "%41" and "A" give the same part.
			for (int i = 0; i < parts.Length; i++) parts[i] = DecodePart(parts[i]);
			return parts;
		}

		// Two addresses are the same when every segment decodes to the same bytes.
		public static bool SameAddress(string a, string b)
		{
			string[] x = a.Split('/');
			string[] y = b.Split('/');
			// An escaped slash stays inside one segment, so "a%2Fb" never equals "a/b".
			if (x.Length != y.Length) return false;
			for (int i = 0; i < x.Length; i++)
			{
				byte[] xb = DecodeBytes(x[i]), yb = DecodeBytes(y[i]);
				if (xb.Length != yb.Length) return false;
				for (int k = 0; k < xb.Length; k++) if (xb[k] != yb[k]) return false;
			}
			return true;
		}

		// The address as Uri will send it, refused when that is not what was written.
		static Uri Meant(string url)
		{
			var u = new Uri(url);
			// Compares what Uri will send against the path as written.
			if (!SameAddress(u.AbsolutePath, PathPart(url)))
				throw new OdDriveException(OdFail.Refused,
					"this name holds a character that this PC cannot send to the drive unchanged");
			return u;
		}

		// One request. `withLogin` adds the login and the client id; it is only
		// set for addresses on the drive itself.
		HttpWebRequest Make(string method, string url, bool withLogin)
		{
			// A redirect target is not on the drive, so it is taken as Uri parses it and gets no
			// login.
			var req = (HttpWebRequest)WebRequest.Create(withLogin ? Meant(url) : new Uri(url));
			req.Method = method;
			if (withLogin)
			{
				req.Headers["Authorization"] = authorization;
				if (!String.IsNullOrEmpty(ClientId))
					req.Headers["X-Teltalor-Client"] = ClientId;
			}
			req.UserAgent = "Teltalor/3.0";
			req.Timeout = TimeoutMs;
			req.ReadWriteTimeout = TimeoutMs;
			// Redirects are followed by hand, for a read only and without the login.
			req.AllowAutoRedirect = false;
			req.KeepAlive = true;
			// Bytes are read as they arrive, so ranges and counts in Fetch match the bytes
			// received.
			req.AutomaticDecompression = DecompressionMethods.None;
			// Counts every request made, redirect hops included.
			Requests++;
			return req;
		}

		OdDriveException Fail(int status, string what)
		{
			OdFail kind;
			if (status == 404) kind = OdFail.NotFound;
			else if (status == 409 || status == 415) kind = OdFail.NotFound;
			else if (status == 401)
			{
				kind = OdFail.Denied;
				LoginRefused = true;
			}
			else if (status == 403 || status == 507) kind = OdFail.Denied;
			else if (status == 423 || status == 429 || status == 503) kind = OdFail.Busy;
			else if (status >= 500) kind = OdFail.Broken;
			else kind = OdFail.Refused;
			return new OdDriveException(kind, what + ": the drive answered " + status);
		}

		// Sends the request with a whole body, a file read in pieces, or nothing,
		// and reads the answer; an error status is an answer too.
		Answer Send(HttpWebRequest req, byte[] body, Stream file, long length, string what)
		{
			// True once any part of the request may have gone out; for a whole body that is only
			// after it is written.
			bool sent = false;
			try
			{
				if (body != null)
				{
					req.ContentLength = body.Length;
					using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
				}
				else if (file != null)
				{
					// A known length and no buffering: the file goes straight to
					// the network and is never all of it in memory.
					req.ContentLength = length;
					req.AllowWriteStreamBuffering = false;
					using (Stream s = req.GetRequestStream())
					{
						var buf = new byte[81920];
						long left = length;
						while (left > 0)
						{
							int n = file.Read(buf, 0, (int)Math.Min(buf.Length, left));
							// Nothing is read past the length given, so a file that grew is sent
							// only up to that length.
							if (n <= 0) throw new OdDriveException(OdFail.Busy,
								what + ": the file on this PC got shorter while it was being sent");
							sent = true;
							s.Write(buf, 0, n);
							left -= n;
						}
					}
				}
				sent = true;
				using (var res = (HttpWebResponse)req.GetResponse())
				{
					return Read(res);
				}
			}
			catch (WebException e)
			{
				var resp = e.Response as HttpWebResponse;
				if (resp != null)
				{
					// An error status still carries an answer, so it is read like any other.
					using (resp) return Read(resp);
				}
				throw NoAnswer(e, sent, what);
			}
			catch (IOException e)
			{
				// Dropped: nothing of the request went out. Broken: part of it may have reached
				// the drive.
				throw new OdDriveException(sent ? OdFail.Broken : OdFail.Dropped, what + ": " + e.Message);
			}
		}

		// No answer from the drive. sent: part of the request had already gone
		// when the failure happened.
		static OdDriveException NoAnswer(WebException e, bool sent, string what)
		{
			// Failures before any connection are always Dropped. A timeout is Broken even when
			// nothing was sent, since the drive may still be working on it.
			OdFail kind = e.Status == WebExceptionStatus.NameResolutionFailure
					|| e.Status == WebExceptionStatus.ConnectFailure
					|| e.Status == WebExceptionStatus.ProxyNameResolutionFailure
					|| e.Status == WebExceptionStatus.TrustFailure
					|| e.Status == WebExceptionStatus.SecureChannelFailure
					|| (!sent && e.Status != WebExceptionStatus.Timeout)
				? OdFail.Dropped : OdFail.Broken;
			return new OdDriveException(kind, what + ": " + e.Status);
		}

		Answer Read(HttpWebResponse res)
		{
			var a = new Answer { Status = (int)res.StatusCode, ETag = res.Headers["ETag"], Location = res.Headers["Location"] };
			string dav = res.Headers["X-Teltalor-Dav"];
			if (!String.IsNullOrEmpty(dav))
			{
				int n;
				// Digits only: a sign, a fraction or inner spaces leave the level as it was.
				if (Int32.TryParse(dav.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n))
					level = n;
			}
			using (Stream s = res.GetResponseStream())
			{
				if (s != null)
				{
					using (var r = new StreamReader(s, Encoding.UTF8))
						a.Body = r.ReadToEnd();
				}
			}
			return a;
		}

		// The drive's level, asked once; 0 when the drive says none.
		public int Level()
		{
			if (level < 0)
			{
				OdRemote self;
				PropFind("", true, 0, out self);
				// Asked only once; a drive that sends no header stays at 0.
				if (level < 0) level = 0;
			}
			return level;
		}

		// Marks a generation made up from size and date, for a file the drive
		// gave no ETag for.
		const string ETagStandIn = "~";

		static string Clean(string etag)
		{
			if (string.IsNullOrEmpty(etag)) return "";
			string t = etag.Trim();
			// W/"abc" and "abc" both give abc, so a weak and a strong tag of one version compare
			// equal.
			if (t.StartsWith("W/", StringComparison.Ordinal)) t = t.Substring(2);
			return t.Trim('"');
		}

		static string StandIn(OdRemote r)
		{
			// Size and mtime in seconds since 1970: a file of 1024 bytes with mtime 5000 gives
			// "~1024-5000". It changes with either value.
			return ETagStandIn + r.Size.ToString(CultureInfo.InvariantCulture) + "-"
				+ r.Mtime.ToString(CultureInfo.InvariantCulture);
		}

		static bool IsStandIn(string etag)
		{
			return etag != null && etag.StartsWith(ETagStandIn, StringComparison.Ordinal);
		}

		// PROPFIND at `path` with the depth asked: the thing itself in `self`
		// and, for a depth of one, what is in it. null when nothing is there.
		List<OdRemote> PropFind(string path, bool folder, int depth, out OdRemote self)
		{
			self = null;
			HttpWebRequest req = Make("PROPFIND", Url(path, folder), true);
			req.Headers["Depth"] = depth.ToString(CultureInfo.InvariantCulture);
			req.ContentType = "application/xml; charset=utf-8";
			Answer a = Send(req, Ask, null, 0, "list " + path);
			// Only 404 means nothing is there; every other status but 207 is an error.
			if (a.Status == 404) return null;
			if (a.Status != 207) throw Fail(a.Status, "list " + path);
			var menu = new List<OdRemote>();
			var doc = new XmlDocument();
			// No external entity or DTD is fetched while the answer is parsed.
			doc.XmlResolver = null;
			try { doc.LoadXml(a.Body ?? ""); }
			catch (XmlException) { throw new OdDriveException(OdFail.Broken, "list " + path + ": the answer was cut off"); }
			var ns = new XmlNamespaceManager(doc.NameTable);
			ns.AddNamespace("d", "DAV:");
			ns.AddNamespace("v", Ns);
			if (doc.DocumentElement == null || doc.DocumentElement.LocalName != "multistatus" || doc.DocumentElement.NamespaceURI != "DAV:")
				throw new OdDriveException(OdFail.Broken, "list " + path + ": not a listing");
			foreach (XmlNode block in doc.SelectNodes("/d:multistatus/d:response", ns))
			{
				XmlNode href = block.SelectSingleNode("d:href", ns);
				if (href == null) continue;
				string addr = PathOf(href.InnerText.Trim());
				if (addr == null) continue; // outside the drive's root
				var r = new OdRemote { ETag = "" };
				string id = null;
				foreach (XmlNode ps in block.SelectNodes("d:propstat", ns))
				{
					XmlNode st = ps.SelectSingleNode("d:status", ns);
					// A propstat with no status is used; one whose status lacks " 200" holds
					// properties the drive could not give.
					if (st != null && st.InnerText.IndexOf(" 200", StringComparison.Ordinal) < 0) continue;
					XmlNode prop = ps.SelectSingleNode("d:prop", ns);
					if (prop == null) continue;
					if (prop.SelectSingleNode("d:resourcetype/d:collection", ns) != null) r.Dir = true;
					XmlNode len = prop.SelectSingleNode("d:getcontentlength", ns);
					long n;
					if (len != null && long.TryParse(len.InnerText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n)) r.Size = n;
					XmlNode lm = prop.SelectSingleNode("d:getlastmodified", ns);
					DateTime t;
					if (lm != null && DateTime.TryParse(lm.InnerText.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out t))
					{
						r.Mtime = (long)(t - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
					}
					XmlNode et = prop.SelectSingleNode("d:getetag", ns);
					if (et != null) r.ETag = Clean(et.InnerText);
					XmlNode idn = prop.SelectSingleNode("v:id", ns);
					if (idn != null) id = idn.InnerText.Trim();
				}
				// A folder's size and date are not used; its ETag is the drive's id, or empty.
				if (r.Dir) { r.Size = 0; r.Mtime = 0; r.ETag = id ?? ""; }
				else if (r.ETag.Length == 0) r.ETag = StandIn(r); // the drive gave no ETag
				// addr is decoded, so path is matched in decoded form.
				if (addr == path)
				{
					self = r;
					r.Name = addr.Substring(Above(addr).Length == 0 ? 0 : Above(addr).Length + 1);
				}
				else if (Above(addr) == path && addr.Length > 0)
				{
					r.Name = addr.Substring(path.Length == 0 ? 0 : path.Length + 1);
					menu.Add(r);
				}
			}
			// A 207 that does not describe the path asked is an error, not an empty listing.
			if (self == null) throw new OdDriveException(OdFail.Broken, "list " + path + ": the answer did not hold the thing asked about");
			return menu;
		}

		// The drive's path from a listing address, relative to the root;
		// null for an address outside it.
		string PathOf(string href)
		{
			string[] hrefParts = Parts(PathPart(href));
			if (hrefParts.Length < rootParts.Length) return null;
			for (int i = 0; i < rootParts.Length; i++)
				if (hrefParts[i] != rootParts[i]) return null;
			return String.Join("/", hrefParts, rootParts.Length, hrefParts.Length - rootParts.Length);
		}

		static string Above(string path)
		{
			int slash = path.LastIndexOf('/');
			return slash < 0 ? "" : path.Substring(0, slash);
		}

		public List<OdRemote> List(string path)
		{
			OdRemote self;
			var menu = PropFind(path, true, 1, out self);
			// null both when nothing is there and when the name is a file.
			if (menu == null) return null; // the thing asked is not there
			if (!self.Dir) return null; // the name is a file, not a folder
			return menu;
		}

		public OdRemote Stat(string path)
		{
			OdRemote self;
			var menu = PropFind(path, false, 0, out self);
			return menu == null ? null : self;
		}

		public OdRemote Put(string path, string localPath, long mtime, string ifMatch)
		{
			if (OpenLocal == null) throw new InvalidOperationException("no way to read files of this PC was given");
			// A stand-in generation cannot be checked by the drive, so it is
			// checked here right before the write.
			if (IsStandIn(ifMatch))
			{
				// The drive cannot check this generation, so it is compared here; a change between
				// this check and the write goes unseen.
				OdRemote now = Stat(path);
				if (now == null || now.Dir || now.ETag != ifMatch)
					throw new OdDriveException(OdFail.Refused,
						"send " + path + ": the drive's copy has changed");
			}
			Answer a;
			long len;
			using (Stream f = OpenLocal(localPath))
			{
			len = f.Length;
			// The timeout grows with the file's size.
			var req = Make("PUT", Url(path, false), true);
			// Each 1000 bytes add 1 ms: 100,000,000 bytes give 60,000 + 100,000 = 160,000 ms. The
			// read/write timeout is not raised.
			req.Timeout = (int)Math.Min(int.MaxValue, TimeoutMs + len / 1000);
			req.ContentType = "application/octet-stream";
			// null means the file must be new.
			if (ifMatch == null)
			{
				// Only where there is nothing at the name, and under exactly
				// this name.
				req.Headers["If-None-Match"] = "*";
				req.Headers["X-Teltalor-Exact-Name"] = "1";
			}
			else if (!IsStandIn(ifMatch))
			{
				// The drive writes only if its file is exactly that version.
				req.Headers["If-Match"] = "\"" + ifMatch + "\"";
			}
			req.Headers["X-OC-Mtime"] = mtime.ToString(CultureInfo.InvariantCulture);
			a = Send(req, null, f, len, "send " + path);
			}
			// The result comes from asking the drive after the write, not from the PUT answer.
			if (a.Status != 201 && a.Status != 204 && a.Status != 200)
				throw Fail(a.Status, "send " + path);
			OdRemote now2;
			try { now2 = Stat(path); }
			catch (OdDriveException e)
			{
				// The write did happen, so this is Broken, not Dropped.
				throw new OdDriveException(OdFail.Broken, "send " + path + ": sent, but the drive could not be asked what it now has (" + e.Kind + ")");
			}
			if (now2 == null || now2.Dir)
			{
				throw new OdDriveException(OdFail.Refused, "send " + path + ": the drive did not keep this name");
			}
			return now2;
		}

		public bool MakeDir(string path)
		{
			HttpWebRequest req = Make("MKCOL", Url(path, false), true);
			Answer a = Send(req, null, null, 0, "new folder " + path);
			// true only when the folder was made now; false when a folder was already there.
			if (a.Status == 201 || a.Status == 200) return true;
			if (a.Status == 405) // something is already there
			{
				OdRemote found = Stat(path);
				if (found != null && found.Dir) return false;
				if (found != null) throw new OdDriveException(OdFail.Refused, "new folder " + path + ": a file has that name");
				throw new OdDriveException(OdFail.Refused, "new folder " + path + ": the drive already has a folder here whose name differs only in capitals or accents");
			}
			throw Fail(a.Status, "new folder " + path);
		}

		public void Delete(string path, string ifMatch)
		{
			// A stand-in generation is checked here; a real one is left to the
			// drive's own If-Match.
			if (IsStandIn(ifMatch))
			{
				OdRemote now = Stat(path);
				if (now == null) throw new OdDriveException(OdFail.NotFound, "delete " + path + ": not there");
				if (now.Dir || now.ETag != ifMatch)
					throw new OdDriveException(OdFail.Refused,
						"delete " + path + ": the drive's copy has changed");
			}
			HttpWebRequest req = Make("DELETE", Url(path, false), true);
			if (ifMatch != null && !IsStandIn(ifMatch))
				req.Headers["If-Match"] = "\"" + ifMatch + "\"";
			Answer a = Send(req, null, null, 0, "delete " + path);
			if (a.Status == 200 || a.Status == 204) return;
			throw Fail(a.Status, "delete " + path);
		}

		public void DeleteEmptyFolder(string path)
		{
			HttpWebRequest req = Make("DELETE", Url(path, false), true);
			req.Headers["X-Teltalor-If-Empty"] = "1";
			Answer a = Send(req, null, null, 0, "delete " + path);
			if (a.Status == 200 || a.Status == 204) return;
			throw Fail(a.Status, "delete " + path);
		}

		public void Move(string from, string to)
		{
			HttpWebRequest req = Make("MOVE", Url(from, false), true);
			// Only checked here; the header carries the string itself.
			Meant(Url(to, false)); // the destination must be sent unchanged too
			req.Headers["Destination"] = Url(to, false);
			// Never replaces what is at the destination.
			req.Headers["Overwrite"] = "F";
			req.Headers["X-Teltalor-Exact-Name"] = "1";
			Answer a = Send(req, null, null, 0, "move " + from);
			if (a.Status == 201 || a.Status == 204 || a.Status == 200) return;
			// 409 with the target folder present means the name was refused; otherwise Fail maps
			// 409 to NotFound.
			if (a.Status == 409)
			{
				// When the target folder exists, the drive refused the name there.
				OdRemote alike;
				try { alike = Stat(Above(to)); }
				catch (OdDriveException) { throw new OdDriveException(OdFail.Broken, "move " + from + ": the drive answered 409 and could not be asked why"); }
				if (alike != null && alike.Dir)
					throw new OdDriveException(OdFail.Refused, "move " + from + ": the drive will not have that name there");
			}
			throw Fail(a.Status, "move " + from);
		}

		// From `offset`, for `length` when it is not -1 (the rest otherwise).
		// `etag`, when one is known, must still be the drive's version.
		public void Fetch(string path, string etag, long offset, long length, Stream into)
		{
			if (length == 0) return;
			string what = "fetch " + path;
			// A stand-in generation is checked directly first; a real one is
			// left to the drive's own If-Match.
			if (IsStandIn(etag))
			{
				OdRemote now = Stat(path);
				if (now == null) throw new OdDriveException(OdFail.NotFound, what + ": not there");
				if (now.Dir || now.ETag != etag)
					throw new OdDriveException(OdFail.Refused, what + ": the drive has another version now");
				// Checked already, so no If-Match goes with the GET.
				etag = null;
			}
			string url = Url(path, false);
			// At most four requests; redirects are followed without the login.
			for (int hop = 0; hop < 4; hop++)
			{
				HttpWebRequest req = Make("GET", url, hop == 0);
				if (hop == 0)
				{
					if (!String.IsNullOrEmpty(etag))
						req.Headers["If-Match"] = "\"" + etag + "\"";
					if (Direct)
						req.Headers["X-Teltalor-Direct"] = "1";
				}
				if (offset > 0 || length > 0)
				{
					// offset 10, length 5 asks for bytes 10-14; length -1 asks for all from
					// offset.
					if (length > 0) req.AddRange(offset, offset + length - 1);
					else req.AddRange(offset);
				}
				HttpWebResponse res;
				try { res = (HttpWebResponse)req.GetResponse(); }
				catch (WebException e)
				{
					var resp = e.Response as HttpWebResponse;
					// Counted as sent, so a failure here is never Dropped.
					if (resp == null) throw NoAnswer(e, true, what);
					int code = (int)resp.StatusCode;
					resp.Close();
					// After a redirect the answer comes from storage, so Fail's drive codes do not
					// apply.
					if (hop > 0)
						throw new OdDriveException(code == 404 ? OdFail.NotFound : OdFail.Dropped, what + ": storage answered " + code);
					throw Fail(code, what);
				}
				using (res)
				{
				int code = (int)res.StatusCode;
				if (code >= 300 && code < 400)
				{
					string go = res.Headers["Location"];
					// Only an absolute http or https address is followed; a relative Location is
					// refused.
					if (String.IsNullOrEmpty(go) || (!go.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
						&& !go.StartsWith("http://", StringComparison.OrdinalIgnoreCase)))
						throw new OdDriveException(OdFail.Broken, what + ": sent on to nowhere");
					url = go;
					continue;
				}
				if (code != 200 && code != 206) throw hop == 0 ? Fail(code, what)
					: new OdDriveException(OdFail.Busy, what + ": storage answered " + code);
				// The returned ETag is only checked on the first request, and only when the drive
				// sends one.
				if (hop == 0 && !String.IsNullOrEmpty(etag) && !String.IsNullOrEmpty(res.Headers["ETag"])
					&& Clean(res.Headers["ETag"]) != etag)
					throw new OdDriveException(OdFail.Refused, what + ": the drive has another version now");
				// A 200 holds the whole file, so the first offset bytes are dropped: with offset
				// 100,000 the first 81,920-byte read is dropped whole and 18,080 bytes of the
				// next.
				long skip = code == 200 ? offset : 0; // a server that ignored the range
				try
				{
					using (Stream s = res.GetResponseStream())
					{
						var buf = new byte[81920];
						long left = length > 0 ? length : Int64.MaxValue;
						int n;
						while (left > 0 && (n = s.Read(buf, 0, buf.Length)) > 0)
						{
							int at = 0;
							if (skip > 0)
							{
								int drop = (int)Math.Min(skip, n);
								skip -= drop;
								at = drop;
							}
							int use = (int)Math.Min((long)(n - at), left);
							if (use > 0)
							{
								into.Write(buf, at, use);
								left -= use;
							}
						}
						// With length -1 a short answer cannot be detected here.
						if (length > 0 && left > 0) throw new OdDriveException(OdFail.Broken, what + ": the answer was cut off");
					}
				}
				catch (IOException e)
				{
					throw new OdDriveException(OdFail.Broken, what + ": " + e.Message);
				}
				catch (WebException e)
				{
					throw new OdDriveException(OdFail.Broken, what + ": " + e.Status);
				}
				}
				return;
			}
			throw new OdDriveException(OdFail.Broken, what + ": sent from address to address without end");
		}
	}
}
