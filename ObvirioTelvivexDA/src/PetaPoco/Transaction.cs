/*
 * Declares mapper hooks that supply table info, map properties to columns and give value
 * converters to and from the database. The transaction contract lets a caller ask for commit or
 * abort before disposal, optionally running an action on completion.
 */
using System;
using Obvirio.Telvivex.DA;

namespace PetaPoco
{
    public interface IMapper
    {
        void GetTableInfo(Type t, TableInfo ti);
        bool MapPropertyToColumn(System.Reflection.PropertyInfo pi, ref string columnName, ref bool resultColumn);
        System.Func<object, object> GetFromDbConverter(System.Reflection.PropertyInfo pi, Type SourceType);
        System.Func<object, object> GetToDbConverter(Type SourceType);
    }

    public interface IMapper2 : IMapper
    {
        System.Func<object, object> GetFromDbConverter(Type DestType, Type SourceType);
    }
}
namespace Obvirio.Telvivex.DA
{
    public interface ISimpleTransaction : IDisposable
    {
        void PreferCommit();
        void MustCommit();
        void MustCommit(Action<TransactionCompleteArgs> action);
        void MustAbort();
    }

    /// <summary>
    /// With the Flags attribute, options combine bitwise, and None (0) means no options are set.
    /// </summary>
    [Flags]
    public enum TransactionOptions
    {
        None = 0,
        AutoCommit = 1
    }
}
