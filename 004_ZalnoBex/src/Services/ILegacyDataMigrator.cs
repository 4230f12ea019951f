/*
 * Runs a migration of legacy data asynchronously, returning a ValueTask.
 */
using System.Threading.Tasks;

namespace ZalnoBex.Services
{
    internal interface ILegacyDataMigrator
    {
        ValueTask ExecuteMigrationAsync();
    }
}
