using System;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.ModelConfiguration.Conventions;

namespace de.ZalmeZo.CodeOnly.Kontext
{
    // Das ist eine Änderung an der Art der Darstellung für decimal!!! Geht nur mit EF-Code/Fluent.
    // Wird ja bekanntermaßen mit Precision = 18 und Scale = 2, also "decimal(18, 2)" dargestellt.
    // Hier wird es zu "decimal(8, 4)"

    internal class DecimalPrecisionAndScaleConvention : IStoreModelConvention<EdmProperty>
    {
        /// <summary>
        /// Runs once per store-model property as the model is built, so every decimal column in the
        /// database gets the same shape.
        /// </summary>
        public void Apply(EdmProperty property, DbModel model)
        {
            if (property.PrimitiveType.PrimitiveTypeKind == PrimitiveTypeKind.Decimal)
            {
                // Precision 8 with scale 4 leaves four integer digits, so the largest storable
                // value is 9999.9999.
                property.Precision = 8; // edit here 
                property.Scale = 4;     // edit here
            }
        }
    }
}
