// Stands in for Nancy (not served as a package): one route and its path matching.
namespace Nancy
{
    using System;
    using System.Linq;

    /// <summary>
    /// A method, a path pattern and the action that answers it.
    /// </summary>
    internal class Route
    {
        private readonly string[] segments;

        internal Route(string method, string path, Func<dynamic, dynamic> action)
        {
            this.Method = method;
            this.Action = action;
            this.segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal string Method { get; }

        internal Func<dynamic, dynamic> Action { get; }

        /// <summary>
        /// Matches the request's decoded path segments. The score ranks matches: a literal segment counts 2,
        /// a capture 1, a greedy capture 0, so the most literal route wins.
        /// </summary>
        internal bool TryMatch(string method, string[] requestSegments, out DynamicDictionary parameters, out int score)
        {
            parameters = new DynamicDictionary();
            score = 0;
            if (!string.Equals(method, this.Method, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            for (var index = 0; index < this.segments.Length; index++)
            {
                var segment = this.segments[index];
                var isCapture = segment.StartsWith("{") && segment.EndsWith("}");
                var name = isCapture ? segment.Substring(1, segment.Length - 2) : null;

                if (isCapture && name.EndsWith("*") && (index == this.segments.Length - 1))
                {
                    // Greedy: one or more remaining segments.
                    if (requestSegments.Length <= index)
                    {
                        return false;
                    }

                    parameters.Add(name.TrimEnd('*'), string.Join("/", requestSegments.Skip(index)));
                    return true;
                }

                if (requestSegments.Length <= index)
                {
                    return false;
                }

                if (isCapture)
                {
                    parameters.Add(name, requestSegments[index]);
                    score += 1;
                }
                else if (string.Equals(segment, requestSegments[index], StringComparison.OrdinalIgnoreCase))
                {
                    score += 2;
                }
                else
                {
                    return false;
                }
            }

            return requestSegments.Length == this.segments.Length;
        }
    }
}
