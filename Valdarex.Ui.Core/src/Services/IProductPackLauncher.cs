/*
 * Holds the async handler that product pack requests are passed to.
 */
using System;
using System.Threading.Tasks;

namespace Valdarex.Ui.Core.Services;

public interface IProductPackLauncher
{
    Func<ProductPackRequest, Task> Handler { get; set; }
}
