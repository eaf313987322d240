/*
 * Holds the status the notifier displays: a flag set of service states, the current MAC and the
 * pass-through flag. The setters keep the flags consistent. Clearing the MAC raises
 * DockDisconnected and setting one clears it, and every State assignment recomputes OK. The copy
 * constructor and FromJson assign fields directly, bypassing those setters.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;



using CyriBex;





namespace INT127Pipes
{
   public class INT127Status : PipeMessage<INT127Status>
   {

      [Flags]
      public enum ServiceState : int
      {
         Unknown = 0xFFFF,

         PrimaryAdapterNotFound = 0x0001,

         DockDisconnected = (0x0002),

         NoService = 0x0004,

         OK = (0x0008),

         Terminate = 0x0010,

         /// <summary>
         /// Value 0x7, the state every new status starts in.
         /// </summary>
         Default = DockDisconnected | PrimaryAdapterNotFound | NoService,

      }





      private bool            enablePassThru = false;
      public bool EnablePassThru
      {
         get { return enablePassThru; }
         set { enablePassThru = value; }
      }







      private readonly string noMacAddress = @"XX:XX:XX:XX:XX:XX";

      private string currentMac = String.Empty;
      public string CurrentMac
      {
         // An empty or null MAC reads back as the placeholder, so the tooltip never shows a blank
         // address.
         get { return !string.IsNullOrEmpty(currentMac) ? currentMac : noMacAddress; }
         set 
         {
            currentMac = value;
            if (string.IsNullOrEmpty(currentMac))
            {
               // This goes through the State setter, so OK is recomputed as well.
               State |= ServiceState.DockDisconnected;
            }
            else
            {
               State &= ~ServiceState.DockDisconnected ;
            }
         }
      }






      private ServiceState state = ServiceState.Default;
      public ServiceState State
      {
         get { return state; }

         set 
         {
            // Keep raw bits for future serviceState types...
            state = value & ServiceState.Unknown;

            // OK is set only when no other bit remains. For example, assigning 0 or 0x8 gives 0x8,
            // while 0xA (OK with DockDisconnected) becomes 0x2.
            if ((state & ~(ServiceState.OK)) == 0 )
            {
               state |= ServiceState.OK;
            }
            else
            {
               state &= ~ ServiceState.OK ;
            }

         }
      }







      public INT127Status() : base()
      {

      }


      public INT127Status( string asJson) : base(asJson)
      {

      }


      public INT127Status(INT127Status rhs) : base()
      {
         // Fields are copied raw, so the flags arrive exactly as stored.
         state          = rhs.state;
         currentMac     = rhs.currentMac;
         enablePassThru = rhs.enablePassThru;
      }





      protected override void FromJson(INT127Status rhs)
      {
         state = rhs.state;
         currentMac = rhs.currentMac ;
         enablePassThru = rhs.enablePassThru;
      }





      public static INT127Status CastTo(object obj)
      {
         return (INT127Status)obj;
      }





      public static INT127Status CreateInstance(string fromJson)
      {
         return new INT127Status(fromJson);
      }




   }

}
