// Replacement for the unavailable TreeLanguage library: the project (environment manager, assignments and database).
using System.Collections.Generic;
using System.Linq;
using TreeLanguage.Core.Cache;
using TreeLanguage.Core.TypeChecking;

namespace TreeLanguage.Core.LambdaEnvironment
{
    public interface ILambdaProject
    {
        EnvironmentManager EnvManager { get; }
        IUniversalDatabase<DatabaseElement> Database { get; }
        EnvironmentManager.Page<ICodedTopElement> Assignments { get; }
    }

    /// <summary>One environment manager holding a page of assignments and a page of database entries.</summary>
    public class LambdaProject : ILambdaProject
    {
        public EnvironmentManager EnvManager { get; }
        public EnvironmentManager.Page<ICodedTopElement> Assignments { get; }
        public LambdaDatabase<MemoryDatabaseItem> MemoryDatabase { get; }
        public IUniversalDatabase<DatabaseElement> Database => MemoryDatabase;

        /// <summary>Throws TypeCheckingException when the assignments do not type-check.</summary>
        public LambdaProject(ITypeEnvironment baseEnvironment, ICodedElementGenerator generator, IEnumerable<ICodedTopElement> assignments)
        {
            EnvManager = new EnvironmentManager(baseEnvironment);
            Assignments = EnvManager.CreatePage(assignments, generator);
            var databasePage = EnvManager.CreatePage(Enumerable.Empty<ICodedTopElement>(), generator);
            MemoryDatabase = new LambdaDatabase<MemoryDatabaseItem>(databasePage, json => new MemoryDatabaseItem(json));
        }
    }
}
