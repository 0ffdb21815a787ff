/******************************************************************************

	The PLC the machine is driven from.  It holds the machine's variables,
	takes commands over OPC UA, and reports back where the machine is.

******************************************************************************/

using LibUA.Core;
using LibUA.Server;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MeltaVik.Standalone.TestPlc
{
	/// <summary>
	/// Hosts an OPC UA server on LibUA whose application publishes three folders of variables.
	/// Their values live in a dictionary, not in the nodes. StartAsync loads the certificate,
	/// builds TestApp with the initial values and two callbacks leading to Written and Live, and
	/// starts the Master. Clients read from the dictionary, with WaterJet values replaced by Live
	/// when it answers. Of all the variables, clients may write only Var3, which is stored and then
	/// raised through Written. The host pushes machine state in with Write or WriteValue and reads
	/// it back with Read. Stop drops every reference before stopping the master, so Running turns
	/// false at once.
	/// </summary>
	public sealed class OpcTestServer
	{
		/// <summary>
		/// The third entry in TestApp's namespace table, hence index 2 in NamespaceIndex and Ns.
		/// </summary>
		public const string NamespaceUri = "urn:example:opcua:slider-server";

		public static readonly string[] Names = { "Var1", "Var2", "Var3" };

		// The machine's state, kept on the machine and only shown through the PLC.
		public static readonly string[] GantryNames =
			{ "Gantry.X", "Gantry.Y", "Gantry.Z", "Gantry.Spindle" };

		// One machine's variables.  All of them only the machine writes:
		// it can be read where it is and whether it is cutting, but it
		// cannot be commanded to say otherwise.
		public static readonly string[] WaterJetNames =
			{ "WaterJet.X", "WaterJet.Y", "WaterJet.Z",
			  "WaterJet.B", "WaterJet.C",
			  "WaterJet.Water", "WaterJet.Abrasive", "WaterJet.LowPressure",
			  "WaterJet.Busy", "WaterJet.Runs", "WaterJet.Program" };

		public const string User = "test";
		public const string Password = "test";

		private Master master;
		private TestApp app;

		public bool Running => master != null;

		public string Url { get; private set; }

		public ushort NamespaceIndex => 2;

		// The PLC's own view of the machine, so what it reports back
		// is what the machine did rather than what was last asked of it.
		public Func<string, object> Live { get; set; }

		/// <summary>
		/// A second call while running returns without restarting, even with another host or port.
		/// The callbacks read Written and Live when invoked, so handlers set after start still get
		/// called. Var3 starts at 0.
		/// </summary>
		public async Task StartAsync(string host, int port, double var1, double var2, string pki = null)
		{
			if (master != null) return;

			var url = "opc.tcp://" + host + ":" + port + "/";
			var own = await Task.Run(() => Comm.OpcCerts.Own("MeltaVik test PLC", pki));
			var a = new TestApp(own, url, new[] { var1, var2, 0.0 }, (n, x) => Written?.Invoke(n, x), n => Live?.Invoke(n));

			var m = new Master(a, port, 10, 30, 20, NullLogger.Instance, 1048576);

			// A literal IP address is passed to Start; a host name falls back to Start with no
			// address.
			if (IPAddress.TryParse(host, out var ip))
				m.Start(ip);
			else
				m.Start();

			// The fields are only set after Start returns, so if it throws, Running stays false.
			app = a;
			this.master = m;

			Url = url;
		}

		/// <summary>
		/// Clears the state before stopping and ignores stop failures. A second call finds master
		/// null and does nothing.
		/// </summary>
		public void Stop()
		{
			var m = master;
			master = null;
			app = null;
			Url = null;

			if (m != null)
			{
				try { m.Stop(); }
				catch (Exception) { }
			}
		}

		/// <summary>
		/// Does nothing before start, after stop, or for a name that TestApp.Set does not find
		/// registered.
		/// </summary>
		public void Write(string name, double value) => app?.Set(name, (object)value);

		// Values that are not numbers - the machine's own state.
		public void WriteValue(string name, object value) => app?.Set(name, value);

		/// <summary>
		/// Gives NaN when not running, for an unknown name, or for a value that won't convert; a
		/// true Spindle reads as 1.
		/// </summary>
		public double Read(string name) => app?.Get(name) ?? double.NaN;

		public int Clients => app?.Clients ?? 0;

		/// <summary>
		/// Raised on the server's thread after a client has written Var3.
		/// </summary>
		public event Action<string, double> Written;

		private sealed class TestApp : Application
		{
			private const ushort Ns = 2;

			// NodeIds the standard number space uses; only those needed to
			// give each folder and variable the Organizes/HasComponent
			// references a client follows when it browses.
			private static readonly NodeId DataTypeBoolean = new NodeId(1u);
			private static readonly NodeId DataTypeInt32 = new NodeId(6u);
			private static readonly NodeId DataTypeDouble = new NodeId(11u);
			private static readonly NodeId DataTypeString = new NodeId(12u);

			private static readonly NodeId Organizes = new NodeId(UAConst.Organizes);
			private static readonly NodeId HasComponent = new NodeId(UAConst.HasComponent);

			private readonly X509Certificate2 cert;
			private readonly RSA key;

			private readonly string appUri;
			private readonly string url;

			private readonly Action<string, double> written;
			private readonly Func<string, object> live;

			private readonly object gate = new object();
			private readonly Dictionary<string, object> values = new Dictionary<string, object>();

			private readonly string[] namespaces;

			/// <summary>
			/// Counts sessions whose user was accepted; it changes only through Interlocked.
			/// </summary>
			private int clients;

			/// <summary>
			/// Active makes sure a session is counted once, however often it is validated or
			/// released.
			/// </summary>
			private sealed class Session
			{
				public bool Active;
			}

			public TestApp(Comm.OwnCert own, string url, double[] initial, Action<string, double> written, Func<string, object> live)
			{
				cert = own.Certificate;
				key = own.NewKey();

				appUri = Comm.OpcCerts.AppUri(own.Certificate);
				this.url = url;

				// Used when the certificate yields no application URI.
				if (appUri.Length == 0)
					appUri = "urn:" + Dns.GetHostName() + ":MeltaVik:TestPLC";

				this.written = written;
				this.live = live;

				// The order fixes the indexes: the standard namespace is 0, appUri 1 and
				// NamespaceUri 2.
				namespaces = new[] { "http://opcfoundation.org/UA/", appUri, NamespaceUri };

				var simulator = Folder("Simulator");

				// Only Var3 gets write access. It takes initial[2].
				for (int i = 0; i < Names.Length; i++)
					Variable(simulator, Names[i], Names[i],
						DataTypeDouble, initial[i], Names[i] == "Var3");

				var gantry = Folder("Gantry");

				foreach (var name in GantryNames)
				{
					// Spindle is Boolean; the axes are Int32.
					bool flag = name.EndsWith(".Spindle");
					Variable(gantry, name, name.Substring(name.IndexOf('.') + 1),
						flag ? DataTypeBoolean : DataTypeInt32,
						flag ? (object) false : 0, false);
				}

				var waterJet = Folder("WaterJet");

				foreach (var name in WaterJetNames)
				{
					var short_ = name.Substring(name.IndexOf('.') + 1);
					// One-letter names (X, Y, Z, B, C) are Double axes, Program is a String and
					// Runs is Int32. All the rest are Boolean, so "Water" starts false.
					bool axis = short_.Length == 1;
					bool program = short_ == "Program";
					bool runs = short_ == "Runs";

					Variable(waterJet, name, short_,
						axis ? DataTypeDouble : program ? DataTypeString : runs ? DataTypeInt32 : DataTypeBoolean,
						axis ? (object) 0.0 : program ? (object) "" : runs ? (object) 0 : (object) false, false);
				}
			}

			/// <summary>
			/// Links both ways: ObjectsFolder organizes the folder, and the folder holds the
			/// inverse reference back.
			/// </summary>
			private NodeObject Folder(string name)
			{
				var node = new NodeObject(new NodeId(Ns, name),
					new QualifiedName(Ns, name), new LocalizedText(name), new LocalizedText(name), 0, 0, 0);

				AddressSpaceTable[new NodeId(UAConst.ObjectsFolder)].References.Add(
					new ReferenceNode(Organizes, node.Id, false));

				node.References.Add(new ReferenceNode(Organizes, new NodeId(UAConst.ObjectsFolder), true));
				node.References.Add(new ReferenceNode(new NodeId(UAConst.HasTypeDefinition), new NodeId(UAConst.BaseObjectType), false));

				AddressSpaceTable.TryAdd(node.Id, node);

				return node;
			}

			/// <summary>
			/// The node carries only type and access; the value goes into values under the full id,
			/// which is what reads and writes use.
			/// </summary>
			private void Variable(NodeObject parent, string id, string name, NodeId type, object value, bool writable)
			{
				var access = writable ? AccessLevel.CurrentRead | AccessLevel.CurrentWrite : AccessLevel.CurrentRead;

				var node = new NodeVariable(new NodeId(Ns, id),
					new QualifiedName(Ns, name), new LocalizedText(name), new LocalizedText(""),
					0, 0, access, access, 0, false,
					type, ValueRank.Scalar);

				parent.References.Add(new ReferenceNode(HasComponent, node.Id, false));

				node.References.Add(new ReferenceNode(HasComponent, parent.Id, true));
				node.References.Add(new ReferenceNode(new NodeId(UAConst.HasTypeDefinition), new NodeId(UAConst.BaseDataVariableType), false));

				AddressSpaceTable.TryAdd(node.Id, node);

				// Variables are created only in the constructor, so this key set is fixed. Set and
				// HandleWriteRequest only change existing entries.
				values[id] = value;
			}

			public override X509Certificate2 ApplicationCertificate => cert;

			public override RSA ApplicationPrivateKey => key;

			public int Clients => Volatile.Read(ref clients);

			public override object SessionCreate(SessionCreationInfo sessionInfo) => new Session();

			public override bool SessionValidateClientUser(object session, object userIdentityToken)
			{
				// Anonymous tokens pass. A user name must equal User, and its PasswordHash bytes,
				// decoded as UTF-8, must equal Password.
				bool ok = userIdentityToken is UserIdentityAnonymousToken
					|| (userIdentityToken is UserIdentityUsernameToken name
						&& name.Username == User
						&& Encoding.UTF8.GetString(name.PasswordHash ?? new byte[0]) == Password);

				var s = session as Session;

				if (ok && s != null && !s.Active)
				{
					s.Active = true;
					Interlocked.Increment(ref clients);
				}

				return ok;
			}

			/// <summary>
			/// Only a session that was counted as active is taken off the count.
			/// </summary>
			public override void SessionRelease(object session)
			{
				var s = session as Session;

				if (s != null && s.Active)
				{
					s.Active = false;
					Interlocked.Decrement(ref clients);
				}
			}

			public override ApplicationDescription GetApplicationDescription(string endpointUrlHint)
			{
				// Echoes the URL the client used, so a client that connected under another host
				// name sees that name back.
				return new ApplicationDescription(
					appUri,
					"urn:meltavik:test-plc",
					new LocalizedText("MeltaVik test PLC"),
					ApplicationType.Server,
					null, null,
					new[] { string.IsNullOrEmpty(endpointUrlHint) ? url : endpointUrlHint });
			}

			public override IList<EndpointDescription> GetEndpointDescriptions(string endpointUrlHint)
			{
				var their = cert.RawData;

				var url = string.IsNullOrEmpty(endpointUrlHint) ? this.url : endpointUrlHint;
				var app = GetApplicationDescription(endpointUrlHint);

				// Every endpoint offers anonymous tokens under None and user name tokens under
				// Basic256Sha256.
				string none = Types.SLSecurityPolicyUris[(int) SecurityPolicy.None];
				string b256 = Types.SLSecurityPolicyUris[(int) SecurityPolicy.Basic256Sha256];

				string tcp = "http://opcfoundation.org/UA-Profile/Transport/uatcp-uasc-uabinary";

				UserTokenPolicy[] tokens() => new[]
				{
					new UserTokenPolicy("0", UserTokenType.Anonymous, null, null, none),
					new UserTokenPolicy("1", UserTokenType.UserName, null, null, b256),
				};

				// Offers one URL in three modes, ranked 0, 10 and 20, each with the certificate
				// and a fresh token array.
				return new[]
				{
					new EndpointDescription(url, app, their, MessageSecurityMode.None, none, tokens(),
						tcp, 0),
					new EndpointDescription(url, app, their, MessageSecurityMode.Sign, b256, tokens(),
						tcp, 10),
					new EndpointDescription(url, app, their, MessageSecurityMode.SignAndEncrypt, b256, tokens(),
						tcp, 20),
				};
			}

			// The machine's values are read where it is, not where it was last
			// asked to be: what is asked for and what the machine does can
			// differ, and the PLC only says what it knows.
			protected override DataValue HandleReadRequestInternal(NodeId id)
			{
				// This node in namespace 0 returns the namespace table, through which a client
				// resolves index 2 to NamespaceUri.
				if (id.NamespaceIndex == 0 && id.IdType == NodeIdNetType.Numeric && id.NumericIdentifier == 2255u)
					return new DataValue(namespaces, StatusCode.Good);

				if (id.NamespaceIndex == Ns && id.IdType == NodeIdNetType.String)
				{
					var name = (string) id.StringIdentifier;
					object value;

					// The lock covers only the lookup; the live callback runs outside it.
					lock (gate)
					{
						if (!values.TryGetValue(name, out value))
							return new DataValue(null, StatusCode.BadNodeIdUnknown);
					}

					// Only WaterJet names ask Live. A null answer or an exception keeps the stored
					// value, and Gantry values come only from Set.
					if (name.StartsWith("WaterJet."))
					{
						try
						{
							var live = this.live(name);

							if (live != null) value = live;
						}
						catch (Exception) { }
					}

					return new DataValue(value, StatusCode.Good, DateTime.UtcNow);
				}

				return base.HandleReadRequestInternal(id);
			}

			/// <summary>
			/// Fills one status per item in order. An unknown node gets BadNodeIdUnknown, any
			/// attribute other than Value or any name other than Var3 gets BadNotWritable, and a
			/// value that won't convert gets BadTypeMismatch. A string "2.5" converts to 2.5.
			/// </summary>
			public override uint[] HandleWriteRequest(object session, WriteValue[] writeValues)
			{
				var status = new uint[writeValues.Length];

				for (int i = 0; i < writeValues.Length; i++)
				{
					var wv = writeValues[i];

					var id = wv.NodeId;
					string name = id != null && id.NamespaceIndex == Ns && id.IdType == NodeIdNetType.String
						? (string) id.StringIdentifier : null;

					bool known;
					lock (gate) known = name != null && values.ContainsKey(name);

					if (!known)
					{
						status[i] = unchecked((uint) StatusCode.BadNodeIdUnknown);
						continue;
					}

					// Only Var3 is commanded.
					if (wv.AttributeId != NodeAttribute.Value || name != "Var3")
					{
						status[i] = unchecked((uint) StatusCode.BadNotWritable);
						continue;
					}

					double d;

					try
					{
						d = Convert.ToDouble(wv.Value?.Value, CultureInfo.InvariantCulture);
					}
					catch (Exception)
					{
						status[i] = unchecked((uint) StatusCode.BadTypeMismatch);
						continue;
					}

					lock (gate) values[name] = d;

					// The value is stored before the handler runs, and a throwing handler still
					// leaves the status Good.
					try { written(name, d); } catch (Exception) { }

					status[i] = (uint) StatusCode.Good;
				}

				return status;
			}

			// Set and read from outside the connection, as the machine does.
			public void Set(string n, object x) { lock (gate) { if (values.ContainsKey(n)) values[n] = x; } }

			/// <summary>
			/// Gives NaN for an unknown name or a value that won't convert, such as a String
			/// Program.
			/// </summary>
			public double Get(string n)
			{
				object v;

				lock (gate)
				{
					if (!values.TryGetValue(n, out v))
						return double.NaN;
				}

				try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
				catch (Exception) { return double.NaN; }
			}
		}
	}
}
