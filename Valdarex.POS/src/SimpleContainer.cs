using System.Collections.Concurrent;

namespace Valdarex.POS;
