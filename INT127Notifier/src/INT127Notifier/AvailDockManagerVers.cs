/*
 * Describes an available dock manager release: platform, version string, checksum and update URL.
 * Its one method compares version strings.
 */
using System;



namespace INT127Notifier
{
   public class AvailDockManagerVers
   {




      public string platform { get; set; }

      public string version { get; set; }

      public string checksum { get; set; }

      public string updateUrl { get; set; }





      /// <summary>
      /// Walks the dot-separated parts as integers and stops at the first part that differs. For
      /// example, "1.2.10" against "1.2.9" returns true because 10 &gt; 9. "1.2" against "1.2.1"
      /// compares only two parts, finds them equal, and returns false. A non-numeric part makes
      /// Int32.Parse throw.
      /// </summary>
      internal bool IsVersionGreater(string versionToCheck)
      {

         bool isGreater = false;

         string[] verParts = version.Split(new[] { '.' });
         string[] checkParts = versionToCheck.Split(new[] { '.' });

         int minParts = Math.Min(verParts.Length, checkParts.Length);

         if (0 < minParts)
         {
            for (int index = 0; index < minParts; index++)
            {
               int verPart = Int32.Parse(verParts[index]);
               int checkPart = Int32.Parse(checkParts[index]);
               if (verPart > checkPart)
               {
                  isGreater = true;
                  break;
               }
               if (verPart < checkPart)
               {
                  break;
               }
            }
         }

         return isGreater;
      }





   }
}
