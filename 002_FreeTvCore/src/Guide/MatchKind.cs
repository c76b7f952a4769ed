/*
 * Enumerates three match kinds; default(MatchKind) is Id, the zero value.
 */
using System.Text.Json;

namespace FreeTv.Core.Guide;

public enum MatchKind { Id, StreamUrl, Name }
