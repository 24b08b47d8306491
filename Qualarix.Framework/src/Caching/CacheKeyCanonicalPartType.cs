namespace Qualarix.Framework.Caching;

/// <summary>
/// Specifies the wire format for a canonical cache key part.
/// </summary>
public enum CacheKeyCanonicalPartType : byte
{
	/// <summary>
	/// Values are written as the single tag byte of a serialized key part, so existing members must
	/// keep their numbers.
	/// </summary>
	Null = 0,
	Utf8String = 1,
	Boolean = 2,
	Uuid = 3,
	Signed32BitInteger = 4,
	Unsigned32BitInteger = 5,
	Signed64BitInteger = 6,
	Unsigned64BitInteger = 7,
}
