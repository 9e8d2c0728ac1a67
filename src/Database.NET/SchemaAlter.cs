/*
 * Rebuilds and renames tables for migrations by passing table operations to the relational
 * database. AlterTable creates a temporary table from T's mapping and copies each old row into a
 * new T by matching column names to property names. An optional callback can then adjust the row
 * before it is inserted. Finally the old table is dropped and the temporary one is renamed to take
 * its place.
 */
using Database.NET.Relational.Attributes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Database.NET.Relational
{
	public class SchemaAlter
	{
		private IRelationalDatabase _relationalDatabase;
		internal SchemaAlter(IRelationalDatabase relationalDatabase)
		{
			_relationalDatabase = relationalDatabase;
		}

		public void RenameTable(string oldName, string newName, MigrationTransaction transaction)
		{
			_relationalDatabase.RenameTable(oldName, newName, transaction);
		}

		public bool TableExists(string tableName)
		{
			// Both names go through ToUpper, so "Users" matches "USERS".
			return _relationalDatabase.GetTableSchemas().FirstOrDefault(t => t.Name.ToUpper() == tableName.ToUpper()) != null;
		}

		public void DropTable(string tableName, MigrationTransaction transaction)
		{
			_relationalDatabase.DropTable(tableName, transaction);
		}

		public void AlterTable<T>(string tableName, MigrationTransaction transaction) where T : class, new()
		{
			AlterTable<T>(tableName, null, transaction);
		}

		public void AlterTable<T>(string tableName, Action<Row, T> rowUpdate, MigrationTransaction transaction) where T : class, new()
		{
			Table oldTable = _relationalDatabase[tableName];
			if (oldTable == null)
				throw new Exception("Table " + tableName + " not found");

			// For "Users", the copy is built as "~Users".
			string tempName = "~" + tableName;
			TableBuilder tableBuilder = _relationalDatabase.CreateTable(tempName, true);

			tableBuilder.BuildTableFromObject<DbSet<T>>();
			tableBuilder.Save();
			Table newTable = _relationalDatabase[tempName];

			// The same property set is used both to read the old columns and to fill each new row.
			IEnumerable<PropertyInfo> properties = typeof(T).GetProperties()
					.Where(p => p.CanRead && p.CanWrite && (ProxyGenerator.FieldTypes.Contains(p.PropertyType) || p.PropertyType.IsEnum) && p.GetCustomAttribute<NotMappedAttribute>() == null);

			foreach (Row oldrow in oldTable.GetRows(new Helpers.OperationInfo[] { }, null))
			{
				T t = new T();
				foreach (TableColumnDetail column in oldTable.TableColumnDetails)
				{
					// A column with no same-named property is skipped, and any property with no
					// matching column keeps its default.
					PropertyInfo propertyInfo = properties.FirstOrDefault(p => p.Name == column.Name);
					if (propertyInfo != null)
						propertyInfo.SetValue(t, ConvertValue(propertyInfo.PropertyType, oldrow[column.Name]));
				}

				// The callback runs after the column copy, so it sees the old row and the
				// already-filled T.
				if (rowUpdate != null)
					rowUpdate(oldrow, t);

				Row row = newTable.CreateRow();
				foreach (PropertyInfo info in properties)
					row[info.Name] = info.GetValue(t);

				// Each insert commits on its own, apart from the migration transaction.
				Transaction insertTransaction = _relationalDatabase.CreateTransaction();
				newTable.Insert(insertTransaction, row);
				insertTransaction.Commit();
			}

			// The drop comes first so that the rename to the old name can succeed.
			DropTable(tableName, transaction);
			RenameTable(tempName, tableName, transaction);
		}

		private object ConvertValue(Type type, object source)
		{
			if (source == null)
			{
				if (type.IsNullable())
					return null;
				// A null value is rejected unless IsNullable is true for the property type.
				throw new Exception();
			}
			else if (source.GetType() == type)
				return source;

			// a nullable property takes its underlying type's value, an enum is made from its stored number
			type = Nullable.GetUnderlyingType(type) ?? type;
			return type.IsEnum ? Enum.ToObject(type, source) : Convert.ChangeType(source, type);
		}
	}
}
