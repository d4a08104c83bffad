namespace SroRemote.Assets;

/// <summary>
/// One row of <c>SHARD_MAGIC_OP_INFO</c> — an affix codename and its potential
/// degree.
/// </summary>
public sealed record MagicOptionInfo(int Id, string Code, int Degree);
