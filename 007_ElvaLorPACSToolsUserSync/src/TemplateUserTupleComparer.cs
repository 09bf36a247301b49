using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ElvaLor.PACS.Tools.UserSync
{
   /// <summary>
   /// Treats two user/linked-account tuples as equal when user, linked user, database and server
   /// all match ignoring case, so hashed collections hold one entry for each such group.
   /// </summary>
   internal class TemplateUserTupleComparer : IEqualityComparer<(string UserName, string FusionUserName, string VisageDBName, string VisageServerAddress)>
   {
      public bool Equals([AllowNull] (string UserName, string FusionUserName, string VisageDBName, string VisageServerAddress) x, [AllowNull] (string UserName, string FusionUserName, string VisageDBName, string VisageServerAddress) y)
      {
         if (ReferenceEquals(x, y))
         {
            return true;
         }

         // All four fields of x must be non-null, because their Equals methods are called
         // directly.
         return x.UserName.Equals(y.UserName, StringComparison.OrdinalIgnoreCase)
            && x.FusionUserName.Equals(y.FusionUserName, StringComparison.OrdinalIgnoreCase)
            && x.VisageDBName.Equals(y.VisageDBName, StringComparison.OrdinalIgnoreCase)
            && x.VisageServerAddress.Equals(y.VisageServerAddress, StringComparison.OrdinalIgnoreCase);
      }

      /// <summary>
      /// Each field is lower-cased before hashing, so tuples that differ only in case, which Equals
      /// treats as equal, produce the same hash.
      /// </summary>
      public int GetHashCode([DisallowNull] (string UserName, string FusionUserName, string VisageDBName, string VisageServerAddress) obj)
      {
         return obj.UserName.ToLowerInvariant().GetHashCode() ^
            obj.FusionUserName.ToLowerInvariant().GetHashCode() ^
            obj.VisageDBName.ToLowerInvariant().GetHashCode() ^
            obj.VisageServerAddress.ToLowerInvariant().GetHashCode();
      }
   }
}
