/*
 * Declares three recurrence frequencies in the order Daily, Monthly, Weekly, and that order sets
 * their underlying values.
 */
using Valdarex.POS;
using Valdarex.POS.Entities;
using Valdarex.POS.Abstractions;
using Valdarex.POS.Enums;
using System.Collections.Concurrent;
using SaleFulfilment = Valdarex.POS.Enums.SaleFulfilment;
namespace Valdarex.POS;

public enum RecurrenceFrequency { Daily, Monthly, Weekly }
