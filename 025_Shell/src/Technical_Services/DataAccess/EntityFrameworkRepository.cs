/*
 * Generic repository over an Entity Framework context that keeps an in-memory list of all rows of
 * T. All writes and reads share one lock, and after each write the list is reloaded from the
 * database. GetAll returns a copy of that list. On construction, an existing database whose schema
 * does not match the model is deleted.
 */
using System.Collections.Generic;
using System.Data.Entity;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Shell.Technical_Services.DataAccess
{
	[ExcludeFromCodeCoverage]
	public class EntityFrameworkRepository<T, TDbContext> : IRepository<T> where T : class where TDbContext : DbContext, new()
	{
		private readonly TDbContext context;
		private readonly object lockObject = new object();
		private List<T> cache = new List<T>();

		public EntityFrameworkRepository()
		{
			context = new TDbContext();
			DeleteDatabaseIfIncompatible(context);
			UpdateCache();
		}

		public T[] GetAll()
		{
			lock (lockObject)
			{
				return cache.ToArray();
			}
		}

		public void Add(T t)
		{
			lock (lockObject)
			{
				var set = context.Set<T>();
				set.Add(t);
				context.SaveChanges();
				UpdateCache();
			}
		}

		public void Delete(T t)
		{
			lock (lockObject)
			{
				var set = context.Set<T>();
				set.Remove(t);
				context.SaveChanges();
				UpdateCache();
			}
		}

		public void Update(T t)
		{
			lock (lockObject)
			{
				// The argument is not attached to the context, so only changes to entities the
				// context already tracks are saved.
				context.SaveChanges();
				UpdateCache();
			}
		}

		private void UpdateCache()
		{
			cache = context.Set<T>().ToList();
		}

		private static void DeleteDatabaseIfIncompatible(TDbContext context)
		{
			// Passing false makes CompatibleWithModel return a result instead of throwing when the
			// database holds no model metadata.
			if (context.Database.Exists() && !context.Database.CompatibleWithModel(false))
			{
				context.Database.Delete();
			}
		}
	}
}
