// Stand-in for CSLA (ApplicationContext, Rules) and the WORMapper data layer:
// every table row lives in one in-memory table per row type, in place of the
// ATR and CribMaster databases.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Threading;

namespace Csla
{
    public static class ApplicationContext
    {
        public static IPrincipal User
        {
            get { return Thread.CurrentPrincipal; }
            set { Thread.CurrentPrincipal = value; }
        }
    }
}

namespace Csla.Rules
{
    public class BrokenRulesCollection : List<string>
    {
        /// <summary>
        /// Counts every entry in this stub, whereas CSLA's ErrorCount counts only broken rules of
        /// error severity.
        /// </summary>
        public int ErrorCount
        {
            get { return Count; }
        }
    }
}

namespace Csla.WORMapper
{
    public class AdminPrincipal : GenericPrincipal
    {
        public AdminPrincipal()
            : base(new GenericIdentity("admin"), new[] { "Admin" })
        {
        }
    }

    public abstract class WORMapperBusinessBase<T> where T : WORMapperBusinessBase<T>
    {
        private static readonly Dictionary<string, T> _table = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        protected abstract string Key { get; }

        public static T Get(string key)
        {
            T row;
            lock (_table)
            {
                return key != null && _table.TryGetValue(key, out row) ? row.Copy() : null;
            }
        }

        public static TField GetField<TField>(string field, string key)
        {
            T row = Get(key);
            return row == null ? default(TField) : (TField)typeof(T).GetProperty(field).GetValue(row, null);
        }

        public static List<T> GetList()
        {
            lock (_table)
            {
                return _table.Values.Select(row => row.Copy()).ToList();
            }
        }

        public virtual T Save()
        {
            lock (_table)
            {
                _table[Key] = Copy();
            }
            return (T)this;
        }

        private T Copy()
        {
            return (T)MemberwiseClone();
        }
    }
}
