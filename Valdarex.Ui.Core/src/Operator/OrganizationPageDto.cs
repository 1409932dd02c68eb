/*
 * One page of organization summaries, with the total count and the page number and size.
 */
using System.Collections.Generic;

namespace Valdarex.Ui.Core.Operator;

public sealed record OrganizationPageDto(
    IReadOnlyList<OrganizationSummaryDto> Items,
    int Total,
    int Page,
    int PageSize);
