/*
 * Defines the command message sent over the pipe: an operation code plus one integer setting,
 * built on the PipeMessage base. FromJson copies both fields from an already decoded instance.
 */
using System.Text.Json;
using System.Text.Json.Serialization;



using CyriBex;





namespace INT127Pipes
{
   public class INT127Command: PipeMessage<INT127Command>
   {

      public enum ServiceCommand : int
      {

         Unknown = -1,

         QueryStatus = 1,

         Terminate = 2,

         EnablePassThru = 3,

      }





      /// <summary>
      /// Stays Unknown (-1) until assigned, so an unset command never matches a real operation.
      /// </summary>
      private ServiceCommand command = ServiceCommand.Unknown;
      public ServiceCommand Command
      {
         get { return command; }
         set { command = value;  }
      }




      private int setting = 0;
      public int Setting
      {
         get { return setting; }
         set { setting = value; }
      }






      public INT127Command() : base()
      {

      }


      public INT127Command(string asJson) : base(asJson)
      {

      }



      /// <summary>
      /// Setting defaults to 0. For EnablePassThru the notifier sends 1 to request enabling and 0
      /// to request disabling.
      /// </summary>
      public INT127Command(ServiceCommand _operation, int _setting = 0)
      {
         command = _operation;
         setting = _setting;
      }






      protected override void FromJson(INT127Command rhs)
      {
         Command = rhs.Command;
         Setting = rhs.Setting;
      }





      public static INT127Command CastTo(object obj)
      {
         return (INT127Command)obj;
      }





      public static INT127Command CreateInstance(string fromJson)
      {
         return new INT127Command(fromJson);
      }






   }

}
