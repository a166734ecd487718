/*
 * Serializable views of host rules, and a network message holding a user id and the settings
 * revision already known; Serialize and Deserialize must keep the same field order.
 */
using System;
using UnityEngine.Networking;

namespace ArenaPvP
{
    [Serializable] sealed class HostRuleView { public string Group, Name, Description, Value; public bool Enabled; }
    [Serializable] sealed class HostSettingsView { public uint Revision; public HostRuleView[] Rules; }

	sealed class HostSettingsRequest : MessageBase
	{
		internal uint UserId;
		internal uint KnownRevision;

		public override void Serialize(NetworkWriter writer) { writer.Write(UserId); writer.Write(KnownRevision); }
		public override void Deserialize(NetworkReader reader) { UserId = reader.ReadUInt32(); KnownRevision = reader.ReadUInt32(); }
    }

}
