/*
 * Wraps one database record of type T in a settable DbModel property.
 */
using EvroZa.DbModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace EvroZa.Db
{
    public class DbModelBase<T>
    {
        public T DbModel { get; set; }
    }
}
