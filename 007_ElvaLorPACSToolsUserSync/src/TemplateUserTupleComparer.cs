using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ElvaLor.PACS.Tools.UserSync
{
   /// <summary>
   /// Treats two mappings of a directory group to a template user as equal when server, domain,
   /// group and user all match ignoring case, so hashed collections hold one entry for each such
   /// group.
   /// </summary>
   internal class TemplateUserTupleComparer : IEqualityComparer<(string ServerName, string DomainName, string ADGroup, string UserName)>
   {
      public bool Equals([AllowNull] (string ServerName, string DomainName, string ADGroup, string UserName) x, [AllowNull] (string ServerName, string DomainName, string ADGroup, string UserName) y)
      {
         if (ReferenceEquals(x, y))
         {
            return true;
         }

         // All four fields of x must be non-null, because their Equals methods are called
         // directly.
         return x.ServerName.Equals(y.ServerName, StringComparison.OrdinalIgnoreCase)
            && x.DomainName.Equals(y.DomainName, StringComparison.OrdinalIgnoreCase)
            && x.ADGroup.Equals(y.ADGroup, StringComparison.OrdinalIgnoreCase)
            && x.UserName.Equals(y.UserName, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Each field is lower-cased before hashing, so tuples that differ only in case, which Equals
      /// treats as equal, produce the same hash.
      /// </summary>
      public int GetHashCode([DisallowNull] (string ServerName, string DomainName, string ADGroup, string UserName) obj)
      {
         return obj.ServerName.ToLowerInvariant().GetHashCode() ^
            obj.DomainName.ToLowerInvariant().GetHashCode() ^
            obj.ADGroup.ToLowerInvariant().GetHashCode() ^
            obj.UserName.ToLowerInvariant().GetHashCode();
      }
   }
}
