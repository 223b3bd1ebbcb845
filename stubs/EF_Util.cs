// Stand-in for the EF_Util helper of the EFDBContextDemos samples, which cannot be had here:
// only the member that this project calls, written from its caller.
using System;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;

namespace EFDBContextDemos.Verbesserungen_DbContext
{
    public static class EF_Util
    {
        /// <summary>
        /// Prints each tracked entry's state, and for a modified entry each changed property's
        /// original and current value.
        /// </summary>
        public static void PrintChangeInfo(DbContext context)
        {
            foreach (DbEntityEntry entry in context.ChangeTracker.Entries())
            {
                Console.WriteLine(entry.Entity.GetType().Name + ": " + entry.State);
                if (entry.State != EntityState.Modified) continue;
                foreach (string name in entry.CurrentValues.PropertyNames)
                    if (!Equals(entry.OriginalValues[name], entry.CurrentValues[name]))
                        Console.WriteLine(" " + name + ": " + entry.OriginalValues[name] + " -> " + entry.CurrentValues[name]);
            }
        }
    }
}
