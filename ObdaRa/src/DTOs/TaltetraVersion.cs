/*
 * Three-part numeric version, Major.Minor.Patch, with value equality and ordering. Strings convert
 * both ways: ToString and the implicit string conversion give "1.2.3", while Parse and the
 * implicit conversion from string accept exactly three dot-separated integers. The nested
 * converter makes System.Text.Json read and write a version as such a string.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObdaRa.DTOs
{
    [JsonConverter(typeof(TaltetraVersionJsonConverter))]
    public class TaltetraVersion
    {
        public TaltetraVersion(int major, int minor, int patch)
        {
            Major = major;
            Minor = minor;
            Patch = patch;
        }

        public int Major { get; }

        public int Minor { get; }

        public int Patch { get; }

        // Optional ToString method for displaying the version
        public override string ToString() => $"{Major}.{Minor}.{Patch}";

        public static TaltetraVersion Parse(string versionString)
        {
            if (string.IsNullOrEmpty(versionString))
            {
                throw new ArgumentException("Version string cannot be null or empty.", nameof(versionString));
            }

            var parts = versionString.Split('.');
            if (parts.Length != 3)
            {
                throw new FormatException("Invalid version format: " + versionString);
            }

            var major = int.Parse(parts[0]);
            var minor = int.Parse(parts[1]);
            var patch = int.Parse(parts[2]);

            return new TaltetraVersion(major, minor, patch);
        }
        
        public static implicit operator string(TaltetraVersion version) => version.ToString();
        /// <summary>
        /// Lets a string be used wherever a version is expected; an invalid string throws from
        /// Parse at the point of conversion.
        /// </summary>
        public static implicit operator TaltetraVersion(string versionString) => Parse(versionString);
        
        /// <summary>
        /// Moves to the next field only on a tie, so 1.10.0 &gt; 1.9.5 is true because 10 &gt; 9,
        /// although the strings sort the other way.
        /// </summary>
        public static bool operator >(TaltetraVersion v1, TaltetraVersion v2)
        {
            if (v1.Major != v2.Major)
                return v1.Major > v2.Major;
            if (v1.Minor != v2.Minor)
                return v1.Minor > v2.Minor;
            return v1.Patch > v2.Patch;
        }

        public static bool operator <(TaltetraVersion v1, TaltetraVersion v2)
        {
            if (v1.Major != v2.Major)
                return v1.Major < v2.Major;
            if (v1.Minor != v2.Minor)
                return v1.Minor < v2.Minor;
            return v1.Patch < v2.Patch;
        }

        public static bool operator >=(TaltetraVersion v1, TaltetraVersion v2) =>
            v1 > v2 || v1 == v2;

        public static bool operator <=(TaltetraVersion v1, TaltetraVersion v2) =>
            v1 < v2 || v1 == v2;

        /// <summary>
        /// The reference check makes two nulls equal, and a single null unequal, without
        /// dereferencing either; otherwise all three fields must match.
        /// </summary>
        public static bool operator ==(TaltetraVersion v1, TaltetraVersion v2)
        {
            if (ReferenceEquals(v1, v2)) return true;
            if (v1 is null || v2 is null) return false;
            return v1.Major == v2.Major && v1.Minor == v2.Minor && v1.Patch == v2.Patch;
        }

        public static bool operator !=(TaltetraVersion v1, TaltetraVersion v2) => !(v1 == v2);

        public override bool Equals(object obj) =>
            obj is TaltetraVersion other && this == other;

        public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch);
        
        public class TaltetraVersionJsonConverter : JsonConverter<TaltetraVersion>
        {
            /// <summary>
            /// An empty or whitespace-only JSON string reads as a null version; any other string
            /// goes through Parse and throws if it is badly formed.
            /// </summary>
            public override TaltetraVersion? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                var s = reader.GetString() ?? "";
                if (string.IsNullOrWhiteSpace(s)) {
                    return null;
                }

                return Parse(s);
            }

            public override void Write(Utf8JsonWriter writer, TaltetraVersion value, JsonSerializerOptions options)
            {
                writer.WriteStringValue(value.ToString());
            }
        }
    }
}
