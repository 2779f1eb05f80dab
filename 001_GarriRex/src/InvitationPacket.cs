/*
 * Reads an invitation that a Windows executable carries as a trailer after its PE image. Parse
 * finds a fixed-size trailer at the end of the file, checks through RequirePe that the bytes
 * before the payload form a complete 64-bit GUI executable, and compares two SHA-256 digests. It
 * then decodes the UTF-8 JSON payload into a connection, an invitation id, a token and an expiry.
 * The listed I/O, format, crypto and argument exceptions are converted into InvitationException
 * with a user-facing message, so callers see one exception type. A file without the trailer yields
 * null, but only if it is still a well-formed executable. RequireCurrent checks expiry against a
 * clock and runs again before any report or join address is produced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace GarriRex
{
    // The invitation is a Windows executable with its initialisation packet
    // appended after the PE image. The packet is executable-shaped for delivery
    // and startup, not a secrecy control.
    internal sealed class InvitationPacket
    {
        /// <summary>
        /// The payload's applicationVersion must equal this string exactly; an invitation written
        /// for any other version gets the incompatible-version message.
        /// </summary>
        internal const string ApplicationVersion = "0.4.11";
        /// <summary>
        /// Bound on the whole file read from disk and on the array Parse accepts; larger inputs are
        /// rejected before any parsing.
        /// </summary>
        internal const int MaximumExecutableBytes = 32 * 1024 * 1024;
        /// <summary>
        /// Bound on the JSON payload length, also passed to the JSON reader as its size limit.
        /// </summary>
        internal const int MaximumPayloadBytes = 64 * 1024;
        private const string InvalidMessage = "这份邀请文件不完整、已损坏或内容不符合要求。请向负责人领取完整的新邀请，不要使用来源不明的文件。";
        private const string ExpiredMessage = "这份邀请或公司的连接资料已到期。请向负责人领取新邀请，无需自行修改电脑配置。";

        /// <summary>
        /// Set only by Parse after every check has passed; Token keeps the 43-character URL-safe
        /// Base64 text exactly as it appeared in the payload.
        /// </summary>
        internal readonly Connection Connection;
        internal readonly string Id;
        internal readonly string Token;
        internal readonly DateTimeOffset ExpiresAt;

        private InvitationPacket(Connection connection, string id, string token, DateTimeOffset expiresAt)
        {
            Connection = connection;
            Id = id;
            Token = token;
            ExpiresAt = expiresAt;
        }

        /// <summary>
        /// Every structural rejection produces this same message, so the message does not reveal
        /// which check failed.
        /// </summary>
        private static InvitationException Invalid()
        {
            return new InvitationException(InvalidMessage);
        }

        /// <summary>
        /// A path starting with two backslashes (a network share) gets its own message asking for a
        /// local copy; otherwise at most MaximumExecutableBytes are read, and an
        /// InvitationException from parsing passes through unchanged.
        /// </summary>
        internal static InvitationPacket TryRead(string executablePath)
        {
            if (executablePath != null && executablePath.StartsWith(@"\\", StringComparison.Ordinal))
            {
                throw new InvitationException("请先把邀请文件复制到这台电脑的桌面，再双击打开。");
            }
            try { return Parse(Paths.Read(executablePath, MaximumExecutableBytes, false)); }
            catch (InvitationException) { throw; }
            catch (IOException) { throw Invalid(); }
            catch (UnauthorizedAccessException) { throw Invalid(); }
            catch (SecurityException) { throw Invalid(); }
            catch (ArgumentException) { throw Invalid(); }
            catch (InvalidOperationException) { throw Invalid(); }
        }

        internal static InvitationPacket Parse(byte[] executable)
        {
            try
            {
                if (executable == null || executable.Length > MaximumExecutableBytes) throw Invalid();
                // Trailer layout is magic, 4-byte payload length, payload digest, image digest;
                // with the 25-byte magic that is 93 bytes, so a 100,093-byte file gives 100,000.
                // For files under 93 bytes the offset is negative, Matches returns false, and
                // RequirePe then rejects anything shorter than 512 bytes.
                int trailerOffset = executable.Length - Magic.Length - 4 - 32 - 32;
                // Without a trailer the file must still be a valid Windows program;
                // it then carries no invitation.
                if (!Matches(executable, trailerOffset, Magic))
                {
                    RequirePe(executable, executable.Length);
                    return null;
                }
                // Little-endian payload length, read directly after the magic.
                uint length = UInt32(executable, trailerOffset + Magic.Length, executable.Length);
                // Keeping length at or below trailerOffset - 512 guarantees at least 512 bytes
                // before the payload for the PE image, so executableEnd is never below 512.
                if (length == 0 || length > MaximumPayloadBytes || length > trailerOffset - 512) throw Invalid();
                int payloadLength = checked((int)length);
                // Example: with trailerOffset 100,000 and length 2,000, the payload occupies bytes
                // 98,000 to 99,999 and the image bytes 0 to 97,999.
                int executableEnd = trailerOffset - payloadLength;
                // RequirePe ends by demanding that the image's last section or certificate table
                // ends exactly at this limit, so no unaccounted bytes can sit between image and
                // payload.
                RequirePe(executable, executableEnd);
                using (var sha = SHA256.Create())
                {
                    // The digest at trailerOffset + 29 must equal the payload's hash and the one
                    // at trailerOffset + 61 the image's hash; either mismatch gives the integrity
                    // message rather than the generic one.
                    if (!Matches(executable, trailerOffset + Magic.Length + 4, sha.ComputeHash(executable, executableEnd, payloadLength))
                        || !Matches(executable, trailerOffset + Magic.Length + 4 + 32, sha.ComputeHash(executable, 0, executableEnd)))
                    {
                        throw new InvitationException("邀请文件的完整性检查未通过。请向负责人重新领取完整邀请，不要继续使用此文件。");
                    }
                }
                // A payload starting with the UTF-8 byte order mark EF BB BF is rejected instead
                // of being decoded.
                if (payloadLength >= 3 && executable[executableEnd] == 0xef && executable[executableEnd + 1] == 0xbb && executable[executableEnd + 2] == 0xbf) throw Invalid();
                string text = Product.Utf8.GetString(executable, executableEnd, payloadLength);
                var root = Json.Object(text, MaximumPayloadBytes);
                Json.Keys(root, "format", "formatVersion", "applicationVersion", "connection", "invitation");
                // Any mismatch in format name, format version 1 or application version yields the
                // version message, not the generic invalid message.
                if (Json.String(root, "format") != "industrial-rent-employee-invitation"
                    || Json.Integer(root, "formatVersion") != 1
                    || Json.String(root, "applicationVersion") != ApplicationVersion)
                {
                    throw new InvitationException("这份邀请与当前程序版本不兼容。请向负责人领取新版邀请。");
                }
                var connectionObject = Object(root, "connection");
                Json.Integer(connectionObject, "formatVersion");
                // Reuse the connection contract parser. The token field below is
                // separately Base64 decoded as 32 bytes (43 URL-safe characters), so
                // a malformed token cannot be passed to the browser.
                var connection = Connection.Parse(Json.Encode(connectionObject, 131072), true);
                // Guid.ToString("D") yields lowercase hyphenated text, so a server id written in
                // uppercase, with braces or without hyphens fails this round-trip comparison.
                var parsedServerId = new Guid(connection.serverId);
                if (parsedServerId.ToString("D") != connection.serverId) throw Invalid();
                // Both calls are made only for Time's format check, which throws unless the value
                // is a UTC timestamp ending in Z.
                Time(connection.createdAt);
                Time(connection.expiresAt);

                var invitation = Object(root, "invitation");
                Json.Keys(invitation, "id", "token", "expiresAt");
                // The id gets the same canonical-GUID round-trip check two lines below.
                string id = Product.Uuid(Json.String(invitation, "id"));
                string token = Json.String(invitation, "token");
                if (new Guid(id).ToString("D") != id) throw Invalid();
                // Require the exact bytes produced by the service encoder. A permissive
                // Base64 decoder would accept visually different encodings of the same
                // bytes and therefore give one invitation multiple file representations.
                if (!Regex.IsMatch(token, "\\A[A-Za-z0-9_-]{43}\\z", RegexOptions.CultureInvariant)) throw Invalid();
                // 43 characters carry 258 bits, two more than the 256 in 32 bytes; appending one
                // '=' makes a 44-character standard Base64 string. The re-encode comparison on the
                // next line rejects a last character whose two spare bits are not zero, even
                // though it would decode to the same bytes.
                byte[] tokenBytes = Convert.FromBase64String(token.Replace('-', '+').Replace('_', '/') + "=");
                if (tokenBytes.Length != 32 || Convert.ToBase64String(tokenBytes).TrimEnd('=').Replace('+', '-').Replace('/', '_') != token) throw Invalid();
                // The invitation expiry goes through the same strict UTC format check as the
                // connection times.
                var parsed = new InvitationPacket(connection, id, token, Time(Json.String(invitation, "expiresAt")));
                // Bounding every local proof keeps a copied executable from becoming a
                // reusable bootstrap credential or a long-running endpoint probe.
                parsed.RequireCurrent();
                return parsed;
            }
            catch (InvitationException) { throw; }
            catch (IOException) { throw Invalid(); }
            catch (UnauthorizedAccessException) { throw Invalid(); }
            catch (SecurityException) { throw Invalid(); }
            catch (CryptographicException) { throw Invalid(); }
            catch (FormatException) { throw Invalid(); }
            catch (ArgumentException) { throw Invalid(); }
            catch (InvalidOperationException) { throw Invalid(); }
        }

        internal void RequireCurrent()
        {
            // Uses the wall-clock UTC time; the workflow passes its own clock through the overload
            // below.
            RequireCurrent(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Equality counts as expired. An invitation is also rejected if it outlives its connection
        /// or ends more than seven days after now: with now at 09:00 on day 1, an expiry at 09:01
        /// on day 8 fails even if the connection lasts longer. Listed exceptions raised while
        /// checking the connection become the connection-unusable message.
        /// </summary>
        internal void RequireCurrent(DateTimeOffset now)
        {
            try
            {
                // The invitation and the embedded connection expire separately.
                // Use the earliest boundary for both records.
                var connectionExpiresAt = Connection.Time(Connection.expiresAt);
                if (ExpiresAt <= now || connectionExpiresAt <= now) throw new InvitationException(ExpiredMessage);
                if (ExpiresAt > connectionExpiresAt || ExpiresAt > now.AddDays(7)) throw new InvitationException("这份邀请的有效时间不符合要求。请向负责人领取新邀请。");
                Connection.Validate(false);
            }
            catch (InvitationException) { throw; }
            catch (IOException) { throw InvalidConnection(); }
            catch (UnauthorizedAccessException) { throw InvalidConnection(); }
            catch (SecurityException) { throw InvalidConnection(); }
            catch (CryptographicException) { throw InvalidConnection(); }
            catch (FormatException) { throw InvalidConnection(); }
            catch (ArgumentException) { throw InvalidConnection(); }
            catch (InvalidOperationException) { throw InvalidConnection(); }
        }

        private static InvitationException InvalidConnection()
        {
            return new InvitationException("邀请中的公司连接资料无法安全使用。请向负责人领取新邀请，无需自行修改电脑配置。");
        }

        /// <summary>
        /// RequireCurrent runs first, so an expired packet throws instead of reporting. The expiry
        /// is formatted as UTC with seven fractional digits and a Z; the boolean and status fields
        /// after caSha256 are fixed literals, not computed.
        /// </summary>
        internal object SafeReport()
        {
            RequireCurrent();
            return new
            {
                status = "invitation-locally-validated",
                applicationVersion = ApplicationVersion,
                invitationId = Id,
                invitationExpiresAt = ExpiresAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture),
                serverId = Connection.serverId,
                origin = Connection.origin,
                caSha256 = Connection.caSha256,
                fixedReservedAddress = true,
                dnsMutationPerformed = false,
                guidedSetupHooksOnly = true,
                networkChecked = "not-checked",
                stateMutated = false,
                stateFilesCreated = false,
                stateFilesUpdated = false
            };
        }

        /// <summary>
        /// Id and token follow "#join=" separated by a dot; RequireCurrent runs first, so an
        /// expired packet never yields an address.
        /// </summary>
        internal string JoinAddress()
        {
            RequireCurrent();
            return Connection.origin + "/#join=" + Id + "." + Token;
        }

        /// <summary>
        /// A missing key and a value that is not a JSON object both give the generic invalid
        /// message.
        /// </summary>
        private static Dictionary<string, object> Object(Dictionary<string, object> parent, string key)
        {
            object value;
            if (!parent.TryGetValue(key, out value) || !(value is Dictionary<string, object>)) throw Invalid();
            return (Dictionary<string, object>)value;
        }

        /// <summary>
        /// Accepts only UTC with a literal Z and 0 to 7 fractional digits, so
        /// "2000-01-01T08:30:00.5Z" passes while an "+00:00" offset fails; the conversion itself is
        /// left to Connection.Time.
        /// </summary>
        private static DateTimeOffset Time(string value)
        {
            if (!Regex.IsMatch(value, "\\A[0-9]{4}-[0-9]{2}-[0-9]{2}T[0-9]{2}:[0-9]{2}:[0-9]{2}(?:\\.[0-9]{1,7})?Z\\z")) throw Invalid();
            return Connection.Time(value);
        }

        /// <summary>
        /// Returns false rather than throwing when the expected bytes would not fit. It ORs the XOR
        /// of every byte pair, so all bytes are compared wherever the first difference lies.
        /// </summary>
        private static bool Matches(byte[] bytes, int offset, byte[] expected)
        {
            if (offset < 0 || offset > bytes.Length - expected.Length) return false;
            int difference = 0;
            for (int i = 0; i < expected.Length; i++) difference |= bytes[offset + i] ^ expected[i];
            return difference == 0;
        }

        /// <summary>
        /// Little-endian: bytes 4D 5A at offset 0 give 0x5A4D.
        /// </summary>
        private static ushort UInt16(byte[] bytes, int offset, int limit)
        {
            // Keep the checked range phrased as `offset > limit - size`, not
            // `offset + size > limit`. A malformed header can make the latter overflow.
            if (offset < 0 || offset > limit - 2) throw Invalid();
            return (ushort)(bytes[offset] | (bytes[offset + 1] << 8));
        }

        /// <summary>
        /// Same bounds rule as UInt16; bytes 50 45 00 00 give 0x00004550.
        /// </summary>
        private static uint UInt32(byte[] bytes, int offset, int limit)
        {
            if (offset < 0 || offset > limit - 4) throw Invalid();
            return (uint)(bytes[offset] | (bytes[offset + 1] << 8) | (bytes[offset + 2] << 16) | (bytes[offset + 3] << 24));
        }

        /// <summary>
        /// value &amp; (value - 1) clears the lowest set bit: 512 &amp; 511 = 0 passes, while 768
        /// &amp; 767 = 512 fails.
        /// </summary>
        private static bool PowerOfTwo(uint value)
        {
            return value != 0 && (value & (value - 1)) == 0;
        }

        /// <summary>
        /// Checks that bytes 0 to limit form a 64-bit Windows GUI executable whose headers, section
        /// data and optional certificate table exactly fill that range. Any violation throws
        /// Invalid.
        /// </summary>
        private static void RequirePe(byte[] bytes, int limit)
        {
            // The DOS header needs the MZ signature; the PE header offset (e_lfanew) is stored at
            // byte 60.
            if (limit < 512 || limit > bytes.Length || UInt16(bytes, 0, limit) != 0x5a4d) throw Invalid();
            uint lfa = UInt32(bytes, 60, limit);
            // The upper bound leaves room for the 4-byte PE signature and the 20-byte file header
            // (24 bytes).
            if (lfa < 64 || lfa > limit - 24) throw Invalid();
            int pe = checked((int)lfa);
            // Requires the PE signature and machine type 0x8664 (x64).
            if (UInt32(bytes, pe, limit) != 0x00004550 || UInt16(bytes, pe + 4, limit) != 0x8664) throw Invalid();
            int count = UInt16(bytes, pe + 6, limit);
            int optionalSize = UInt16(bytes, pe + 20, limit);
            ushort characteristics = UInt16(bytes, pe + 22, limit);
            int optional = pe + 24;
            int sections = optional + optionalSize;
            // Requires 1 to 96 sections, an optional header of at least 112 bytes (the PE32+
            // fields before the data directories) and a 40-byte-per-entry section table that fits.
            // The executable-image flag must be set and the DLL flag clear, the optional-header
            // magic must be 0x20b (PE32+), and the subsystem must be 2 (Windows GUI).
            if (count < 1 || count > 96 || optionalSize < 112 || sections > limit - count * 40
                || (characteristics & 0x0002) == 0 || (characteristics & 0x2000) != 0
                || UInt16(bytes, optional, limit) != 0x020b || UInt16(bytes, optional + 68, limit) != 2) throw Invalid();
            // PE32+ optional-header offsets: FileAlignment 36, SectionAlignment 32, SizeOfHeaders
            // 60, SizeOfImage 56, AddressOfEntryPoint 16, NumberOfRvaAndSizes 108.
            uint align = UInt32(bytes, optional + 36, limit);
            uint sectionAlign = UInt32(bytes, optional + 32, limit);
            uint headers = UInt32(bytes, optional + 60, limit);
            uint imageSize = UInt32(bytes, optional + 56, limit);
            uint entry = UInt32(bytes, optional + 16, limit);
            uint directories = UInt32(bytes, optional + 108, limit);
            // File alignment must be a power of two from 512 to 65536. Section alignment must be
            // at least that, and equal to it when below 4096. Headers must cover the section
            // table, be file-aligned and fit within limit. At most 16 directories are allowed, and
            // all must fit in the optional header; 16 need 112 + 128 = 240 bytes.
            if (!PowerOfTwo(align) || align < 512 || align > 65536 || !PowerOfTwo(sectionAlign) || sectionAlign < align
                || (sectionAlign < 4096 && sectionAlign != align) || headers < sections + count * 40L || headers > limit || headers % align != 0
                || imageSize < headers || imageSize % sectionAlign != 0 || directories > 16 || 112L + directories * 8L > optionalSize) throw Invalid();
            // Tracks the furthest file byte covered by section data, starting at the end of the
            // headers.
            long end = headers;
            bool code = false;
            var range = new List<Tuple<uint, uint>>();
            // Section header offsets: VirtualSize 8, VirtualAddress 12, SizeOfRawData 16,
            // PointerToRawData 20, Characteristics 36.
            for (int i = 0; i < count; i++)
            {
                int item = sections + i * 40;
                uint virtualSize = UInt32(bytes, item + 8, limit);
                uint address = UInt32(bytes, item + 12, limit);
                uint raw = UInt32(bytes, item + 16, limit);
                uint offset = UInt32(bytes, item + 20, limit);
                long rawEnd = (long)offset + raw;
                long virtualEnd = (long)address + Math.Max(virtualSize, raw);
                // The virtual extent uses the larger of virtual and raw size and must end within
                // SizeOfImage.
                if (address < headers || address % sectionAlign != 0 || virtualEnd > imageSize) throw Invalid();
                // A native entry point counts only if it falls inside a section carrying the
                // execute flag 0x20000000.
                if (entry >= address && entry < virtualEnd && (UInt32(bytes, item + 36, limit) & 0x20000000) != 0) code = true;
                // Sections with no file data skip the raw-range checks and do not move end.
                if (raw == 0) continue;
                if (offset < headers || offset % align != 0 || raw % align != 0 || rawEnd > limit) throw Invalid();
                // Two raw ranges overlap when each starts before the other ends; for example,
                // 0x400 to 0x600 and 0x5FF to 0x800 are rejected.
                foreach (var other in range) if (offset < (long)other.Item1 + other.Item2 && rawEnd > other.Item1) throw Invalid();
                range.Add(Tuple.Create(offset, raw));
                if (rawEnd > end) end = rawEnd;
            }
            // A managed image may have no native entry point; it must then carry
            // a valid CLI header and metadata instead.
            if (entry == 0 && directories > 14)
            {
                // Directory 14 is the CLI header, at optional + 112 + 14 * 8. With entry 0 and 14
                // or fewer directories the else branch rejects, because no section starts at
                // address 0 and code stays false.
                uint cliAddress = UInt32(bytes, optional + 112 + 112, limit);
                uint cliDirectorySize = UInt32(bytes, optional + 112 + 112 + 4, limit);
                // 72 bytes is the size of a CLI header.
                if (cliDirectorySize < 72) throw Invalid();
                int cliOffset = Rva(bytes, sections, count, cliAddress, cliDirectorySize, limit);
                uint cliFlags = UInt32(bytes, cliOffset + 16, limit);
                uint entryPointToken = UInt32(bytes, cliOffset + 20, limit);
                // The header's own size field must be between 72 and the directory size. The
                // IL-only flag (bit 1) must be set and the bits in mask 18 clear. The entry point
                // token must be a MethodDef token (table 0x06) with a nonzero row.
                if (UInt32(bytes, cliOffset, limit) < 72 || UInt32(bytes, cliOffset, limit) > cliDirectorySize || (cliFlags & 1) == 0
                    || (cliFlags & 18) != 0 || (entryPointToken & 0xff000000) != 0x06000000 || (entryPointToken & 0x00ffffff) == 0) throw Invalid();
                uint metadataSize = UInt32(bytes, cliOffset + 12, limit);
                if (metadataSize < 16) throw Invalid();
                int metadataOffset = Rva(bytes, sections, count, UInt32(bytes, cliOffset + 8, limit), metadataSize, limit);
                // The metadata root must begin with the standard metadata signature.
                if (UInt32(bytes, metadataOffset, limit) != 0x424a5342) throw Invalid();
            }
            else if (!code) throw Invalid();
            // Directory 4 is the certificate table; unlike other directories its first field is a
            // file offset, not a virtual address.
            if (directories > 4)
            {
                uint offset = UInt32(bytes, optional + 112 + 32, limit), size = UInt32(bytes, optional + 112 + 32 + 4, limit);
                if ((offset == 0) != (size == 0)) throw Invalid();
                if (size != 0)
                {
                    // Rounds the end of section data up to 8: an end of 98,003 gives a start of
                    // 98,008, and bytes 98,003 to 98,007 must then be zero.
                    long start = (end + 7) & ~7L;
                    long tableEnd = (long)offset + size;
                    // The table must begin exactly at that aligned position and hold whole 8-byte
                    // units.
                    if (offset != start || size < 8 || size % 8 != 0 || tableEnd > limit) throw Invalid();
                    for (long i = end; i < start; i++) if (bytes[i] != 0) throw Invalid();
                    long cursor = offset;
                    // Each entry has a length, revision 0x0200 and type 2 (PKCS#7 signed data).
                    // The cursor advances by the length rounded up to 8, so 1,234 becomes 1,240,
                    // and must land exactly on the table end.
                    while (cursor < tableEnd)
                    {
                        uint entrySize = UInt32(bytes, (int)cursor, (int)tableEnd);
                        if (entrySize < 8 || cursor + entrySize > tableEnd || UInt16(bytes, (int)cursor + 4, (int)tableEnd) != 0x0200 || UInt16(bytes, (int)cursor + 6, (int)tableEnd) != 2) throw Invalid();
                        cursor += (entrySize + 7L) & ~7L;
                    }
                    if (cursor != tableEnd) throw Invalid();
                    end = tableEnd;
                }
            }
            // Nothing may follow the last section data or certificate table within limit.
            if (end != limit) throw Invalid();
        }

        /// <summary>
        /// Maps a virtual range to a file offset through the first section whose raw data fully
        /// contains it. For example, a section at virtual address 0x2000 with raw pointer 0x400
        /// maps 0x2048 to 0x448. A zero address or size, or no containing section, throws Invalid.
        /// </summary>
        private static int Rva(byte[] bytes, int sections, int count, uint address, uint size, int limit)
        {
            if (address == 0 || size == 0) throw Invalid();
            for (int i = 0; i < count; i++)
            {
                int item = sections + i * 40;
                uint virtualAddress = UInt32(bytes, item + 12, limit);
                uint raw = UInt32(bytes, item + 16, limit);
                if (address < virtualAddress || (long)address + size > (long)virtualAddress + raw) continue;
                return unchecked((int)(UInt32(bytes, item + 20, limit) + address - virtualAddress));
            }
            throw Invalid();
        }

        /// <summary>
        /// 25 ASCII bytes ending in a newline that open the trailer.
        /// </summary>
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("INDUSTRIAL-RENT-INVITE-1\n");
    }
}
