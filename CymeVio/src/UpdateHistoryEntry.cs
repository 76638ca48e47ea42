/*
 * Serializable record of one update: its name, patch number, release and install dates,
 * description and a notified flag.
 */
using System;

namespace CymeVio
{
  [Serializable]
  public class UpdateHistoryEntry
  {

    public String Name { get; set; }

    public String PatchNumber { get; set; }

    public DateTime DateReleased { get; set; }

    public DateTime DateInstalled { get; set; }

    public String Description { get; set; }

    public bool Notified { get; set; }

  }
}
