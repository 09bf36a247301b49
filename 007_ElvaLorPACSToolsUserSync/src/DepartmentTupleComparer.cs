using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ElvaLor.PACS.Tools.UserSync
{
   /// <summary>
   /// Treats two user/department tuples as equal when all four fields match ignoring letter case,
   /// so sets and lookups keep one entry per such group.
   /// </summary>
   internal class DepartmentTupleComparer : IEqualityComparer<(string UserName, string LastName, string FirstName, string DepartmentCode)>
   {
      public bool Equals([AllowNull] (string UserName, string LastName, string FirstName, string DepartmentCode) x, [AllowNull] (string UserName, string LastName, string FirstName, string DepartmentCode) y)
      {
         if (ReferenceEquals(x, y))
         {
            return true;
         }

         // Every field must be non-null, because Equals is called on each field of x.
         return x.UserName.Equals(y.UserName, StringComparison.OrdinalIgnoreCase)
            && x.LastName.Equals(y.LastName, StringComparison.OrdinalIgnoreCase)
            && x.FirstName.Equals(y.FirstName, StringComparison.OrdinalIgnoreCase)
            && x.DepartmentCode.Equals(y.DepartmentCode, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Lower-casing each field first lets tuples that differ only in case, which Equals treats as
      /// equal, produce the same hash.
      /// </summary>
      public int GetHashCode([DisallowNull] (string UserName, string LastName, string FirstName, string DepartmentCode) obj)
      {
         return obj.UserName.ToLowerInvariant().GetHashCode() ^
            obj.LastName.ToLowerInvariant().GetHashCode() ^
            obj.FirstName.ToLowerInvariant().GetHashCode() ^
            obj.DepartmentCode.ToLowerInvariant().GetHashCode();
      }
   }
}
