/*
 * Holds the pipe name shared by both ends, plus a helper that wraps an operation and setting in an
 * INT127Command and sends its JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;



using CyriBex;





namespace INT127Pipes
{
   public class NamedPipes
   {

      public readonly static string PipeName = @"INT127NotifierPipe";

      public static bool SendCommand(NamedPipe pipe, INT127Command.ServiceCommand operation, int setting = 0 )
      {

         bool returnVal = false;
         // With a null pipe, nothing is sent and false is returned.
         if ( pipe != null )
         {

            INT127Command cmd = new INT127Command(operation, setting);

            returnVal = pipe.SendMessage(cmd.ToJson());

         }

         return returnVal;

      }


   }

}
