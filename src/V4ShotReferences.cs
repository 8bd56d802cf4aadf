/*
 * Maps the shot IDs of a single request to short names S01 to S24 and converts in both directions.
 * Create numbers the given IDs in list order. Name and TryResolve re-check any supplied map before
 * using it. With no map, both fall back to the full GUID text.
 */
using System.Globalization;

namespace VideoWorkbench
{
    internal static class V4ShotReferences
    {
        /// <summary>
        /// Pads to two digits with invariant digits, so 3 gives "S03" and 12 gives "S12".
        /// </summary>
        private static string ReferenceName(int number)
            => "S" + number.ToString("D2", CultureInfo.InvariantCulture);

        // Create a validated, deterministic request-local map without consulting
        // session state.
        internal static Dictionary<string, Guid> Create(IReadOnlyList<Guid> ids)
        {
            ArgumentNullException.ThrowIfNull(ids);
            // Requires 1 to 24 IDs, none empty and none repeated; a list of three IDs becomes S01,
            // S02 and S03 in that order.
            if (ids.Count is < 1 or > 24 || ids.Any(id => id == Guid.Empty) || ids.Distinct().Count() != ids.Count)
                throw new ArgumentException("镜头引用需要1至24个不同的非空编号。", nameof(ids));
            var map = new Dictionary<string, Guid>(ids.Count, StringComparer.Ordinal);
            for (int i = 0; i < ids.Count; i++) map.Add(ReferenceName(i + 1), ids[i]);
            return map;
        }

        // True for a structurally sound local map. This compares the ordinal key set
        // as well as the identifiers, so a corrupt persisted map cannot resolve the
        // wrong shot.
        private static bool Valid(IReadOnlyDictionary<string, Guid> map)
        {
            if (map.Count is < 1 or > 24 || map.Values.Any(id => id == Guid.Empty) || map.Values.Distinct().Count() != map.Count) return false;
            // The two-digit padding makes ordinal order match numeric order up to 24, so the
            // sorted keys must be exactly S01 to Sn; a map holding S01 and S03 fails.
            return map.Keys.Order(StringComparer.Ordinal).ToArray().SequenceEqual(
                Enumerable.Range(1, map.Count).Select(ReferenceName), StringComparer.Ordinal);
        }
        internal static string Name(Guid id, IReadOnlyDictionary<string, Guid>? map = null)
        {
            if (map == null) return id.ToString("D");
            if (!Valid(map)) throw new ArgumentException("镜头短引用映射无效，请恢复本次请求保存的原始映射。", nameof(map));
            // Valid has already proved the values distinct, so the first match is the only one.
            foreach (var pair in map) if (pair.Value == id) return pair.Key;
            throw new ArgumentException("镜头不在本次请求的短引用映射中。", nameof(id));
        }
        internal static bool TryResolve(string text, IReadOnlyDictionary<string, Guid>? map, out Guid id)
        {
            if (map == null)
            {
                return Guid.TryParse(text, out id);
            }
            id = Guid.Empty;
            // A null text or an invalid map yields false with an empty ID.
            if (text == null || !Valid(map)) return false;
            foreach (var pair in map)
                if (string.Equals(pair.Key, text, StringComparison.Ordinal))
                {
                    id = pair.Value;
                    return true;
                }
            return false;
        }
    }
}
