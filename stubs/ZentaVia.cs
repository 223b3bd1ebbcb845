// Stand-in for the ZentaVia helper library, which cannot be had here: only the members that
// this project calls, written from their callers.
using System;
using System.Collections.Generic;
using System.Data.Entity.Validation;

namespace ZentaVia
{
    public static class CUI
    {
        /// <summary>Writes the line in the given colour and restores the previous colour.</summary>
        public static void Print(string s, ConsoleColor farbe)
        {
            ConsoleColor vorher = Console.ForegroundColor;
            Console.ForegroundColor = farbe;
            Console.WriteLine(s);
            Console.ForegroundColor = vorher;
        }
    }

    public static class ValidationExtensions
    {
        /// <summary>Prints each validation error with its entity and property.</summary>
        public static void PrintValErrors(this IEnumerable<DbEntityValidationResult> results)
        {
            foreach (DbEntityValidationResult result in results)
                foreach (DbValidationError error in result.ValidationErrors)
                    CUI.Print(result.Entry.Entity + ": " + error.PropertyName + ": " + error.ErrorMessage, ConsoleColor.Red);
        }
    }
}
