using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ElvaLor.PACS.Tools.UserSync
{
   /// <summary>
   /// Treats two mappings of a directory group to a department as equal when server, domain,
   /// group and department all match ignoring letter case, so sets and lookups keep one entry per
   /// such group.
   /// </summary>
   internal class DepartmentTupleComparer : IEqualityComparer<(string ServerName, string DomainName, string ADGroup, string DepartmentName)>
   {
      public bool Equals([AllowNull] (string ServerName, string DomainName, string ADGroup, string DepartmentName) x, [AllowNull] (string ServerName, string DomainName, string ADGroup, string DepartmentName) y)
      {
         if (ReferenceEquals(x, y))
         {
            return true;
         }

         // Every field must be non-null, because Equals is called on each field of x.
         return x.ServerName.Equals(y.ServerName, StringComparison.OrdinalIgnoreCase)
            && x.DomainName.Equals(y.DomainName, StringComparison.OrdinalIgnoreCase)
            && x.ADGroup.Equals(y.ADGroup, StringComparison.OrdinalIgnoreCase)
            && x.DepartmentName.Equals(y.DepartmentName, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Lower-casing each field first lets tuples that differ only in case, which Equals treats as
      /// equal, produce the same hash.
      /// </summary>
      public int GetHashCode([DisallowNull] (string ServerName, string DomainName, string ADGroup, string DepartmentName) obj)
      {
         return obj.ServerName.ToLowerInvariant().GetHashCode() ^
            obj.DomainName.ToLowerInvariant().GetHashCode() ^
            obj.ADGroup.ToLowerInvariant().GetHashCode() ^
            obj.DepartmentName.ToLowerInvariant().GetHashCode();
      }
   }
}
