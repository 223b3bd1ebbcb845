/*
 * Sets the concurrency mode of each conceptual-model property from the CLR attributes that EF
 * stores as metadata. A ConcurrencyNoCheckAttribute turns checking off; otherwise, properties of
 * types without a base type become Fixed. Each decision is printed in colour to the console.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;
using System.Linq;
using EFModell;

namespace de.ZalmeZo.CodeOnly.Kontext
{
    // Siehe dazu:
    // http://stackoverflow.com/questions/26148248/entity-framework-alter-concurrencymode-using-custom-conventions

    internal class ConcurrencyFixedConvention : IConceptualModelConvention<EdmProperty>
    {
        public void Apply(EdmProperty property, DbModel model)
        {
            // Properties without a ClrAttributes metadata entry give null here and keep their
            // default mode.
            var attributes = property.MetadataProperties.Where(a => a.Name == "ClrAttributes").FirstOrDefault();
            if (attributes != null)
            {
                if (attributes.Value != null)
                {
                    var atts = attributes.Value as List<Attribute>;
                    var filteredList = atts.OfType<ConcurrencyNoCheckAttribute>();
                    int count = filteredList.Count();
                    // One or more ConcurrencyNoCheckAttribute instances take precedence over the
                    // Fixed rule below.
                    if (count > 0)
                    {
                        property.ConcurrencyMode = ConcurrencyMode.None;
                        ZentaVia.CUI.Print(property.Name + ": ConcurrencyMode.None", ConsoleColor.Yellow);
                    }
                    else
                    {
                        // Bei erbenden Klassen gilt das Attribut nicht...
                        if (property.DeclaringType.BaseType == null)
                        {
                            ZentaVia.CUI.Print(property.Name + ": ConcurrencyMode.Fixed", ConsoleColor.Green);
                            // With Fixed, EF compares the property's original value when it saves
                            // updates and deletes, so a concurrent change makes the save fail with
                            // a concurrency exception.
                            property.ConcurrencyMode = ConcurrencyMode.Fixed;
                        }
                    }
                }
            }
        }
    }
}
