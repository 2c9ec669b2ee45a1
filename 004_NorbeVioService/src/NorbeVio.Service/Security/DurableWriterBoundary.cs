/*
 * Gates writer startup on a persist callback: Establish clears the flag, runs the injected
 * persist-and-flush action with the record, and sets the flag only if that action returns;
 * RequireDurable throws IOException otherwise.
 */
using System;
using System.IO;
using NorbeVio.Service.Configuration;

namespace NorbeVio.Service.Security;

internal sealed class DurableWriterBoundary
{
    private readonly Action<FixedMigrationRecord> persistAndFlush;
    private bool durable;

    public DurableWriterBoundary(Action<FixedMigrationRecord> persistAndFlush)
    {
        this.persistAndFlush = persistAndFlush;
    }

    internal void Establish(FixedMigrationRecord record)
    {
        // Cleared first so a callback that throws also revokes a boundary that an earlier call had
        // established.
        durable = false;
        persistAndFlush(record);
        durable = true;
    }

    internal void RequireDurable()
    {
        if (!durable)
        {
            throw new IOException(
                "The protected writer boundary was not durably established. Writer startup is forbidden.");
        }
    }
}
