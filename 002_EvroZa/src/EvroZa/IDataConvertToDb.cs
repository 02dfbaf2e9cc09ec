/*
 * Declares conversion of an object to its database form, and of a web to its change-token record.
 */
using EvroZa.DbModel;
using EvroZa.Model;
using System;

namespace EvroZa
{
    interface IDataConvertToDb
    {
        object Convert(object obj);

        ArcWebChangeToken ConvertToWebChangeToken(IArcWeb web);
    }
}
