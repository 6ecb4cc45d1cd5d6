/*
 * Defines what each entity type supplies so it can be moved between objects and sheet rows: column
 * count, headers, property names, conversion both ways and a per-entity hook. It also provides a
 * shared comparison of two rows.
 */
using Evnovo.Api.Model;
using System;
using System.Collections.Generic;

namespace DrateVex.Core.EntityLogic
{
    public abstract class EntityLogicInterface<T> where T : Entity
    {
        /// <summary>
        /// These are positions in a row array; ReadSheet likewise takes the Guid from position 0.
        /// </summary>
        public static int ColId = 0;
        public static int ColVersion = 1;
        public abstract int ColumnCount();
        public abstract string[] ColumnHeaders();
        public abstract string[] ColumnNames();
        public abstract dynamic[] ToExcelRow(Database db, T entity);
        public abstract T FromExcelRow(Database db, dynamic[] row);
        public abstract void LocalPathToLoad(Database db, T entity);

        /// <summary>
        /// Compares the first ColumnCount cells as trimmed strings, with null read as empty, so
        /// null, "" and "  " are equal. Columns whose name is null are skipped. If only cell 1
        /// differs, the result is names[1] followed by "ModificationDate".
        /// </summary>
        public virtual List<string> ModifiedProperties(dynamic[] a, dynamic[] b)
        {
            List<string> changedProperties = new List<string>();
            var names = ColumnNames();
            for (var i = 0; i < ColumnCount(); i++)
            {
                string valA = Convert.ToString(a[i] ?? "").Trim();
                string valB = Convert.ToString(b[i] ?? "").Trim();
                if (valA != valB && names[i] != null)
                {
                    changedProperties.Add(names[i]);
                }
            }
            if (changedProperties.Count > 0)
            {
                changedProperties.Add("ModificationDate");
            }
            return changedProperties;
        }
    }
}
