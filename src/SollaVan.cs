/*
 * Plain data types with public fields and no behavior. A Release nests one ClientRelease and one
 * PackRelease. The PackRelease holds PackProfile entries, each listing PackFile records, and also
 * has its own PackFile array. SignedRelease, ManagedState and UpdateJournal stand apart from that
 * nesting. Strings and arrays start null and numbers zero unless assigned, so readers must handle
 * missing values.
 */
namespace SollaVan
{
    public sealed class SignedRelease
    {
        public string payload;
        public string signature;
    }

    public sealed class ClientRelease
    {
        public string version;
        public string url;
        public string sha256;
        public string executableSha256;
        public long bytes;
    }

    public sealed class PackFile
    {
        public string path;
        public string sha256;
        public string url;
        public string entry;
        public string mode;
        public long bytes;
    }

    public sealed class PackProfile
    {
        public string id;
        public string title;
        public string description;
        public PackFile[] files;
    }

    public sealed class PackRelease
    {
        public PackProfile[] profiles;
        public string profile;
        public string version;
        public string minecraft;
        public string fabric;
        public string overridesUrl;
        public string overridesSha256;
        /// <summary>
        /// A PackFile array held directly on the release, separate from the per-profile arrays
        /// under profiles.
        /// </summary>
        public PackFile[] files;
    }

    public sealed class Release
    {
        public int schema;
        public int sequence;
        public string channel;
        public string issuedAt;
        public string expiresAt;
        public ClientRelease client;
        public PackRelease pack;
    }

    public sealed class ManagedState
    {
        /// <summary>
        /// Starts at 1 rather than 0, so a new instance already carries that value before any field
        /// is assigned.
        /// </summary>
        public int schema = 1;
        public int sequence;
        public string version;
        public string minecraft;
        public string fabric;
        public string profile;
        public string[] files;
    }

    public sealed class UpdateJournal
    {
        /// <summary>
        /// Defaults to 1 in the same way as ManagedState.schema.
        /// </summary>
        public int schema = 1;
        public string phase;
        public string backup;
        public string[] affected;
        public string[] existed;
    }
}
