using System.Collections.Generic;

namespace Jalvaro.Integration
{
  /// <summary>
  /// Message Class for Elevator Systems to DNA Fusion
  /// </summary>
  public class DnaStatusMsg
  {
    /// <summary>
    /// Every DNA Fusion may have its own Jalvaro Elevator interface. This 
    /// Params property will contain the status of all Jalvaro Elevator
    /// interfaces.
    /// </summary>
    public DnaStatusMsg() {
      // Fixed type name that tells receivers what Params holds.
      MessageType = "PrilaRio.Jalvaro.Status";
      // Starts empty so entries can be added without a null check.
      Params = new List<ParamClass>();
    }
    public List<ParamClass> Params { get; set; }
    public string MessageType { get; set; }
  }

  public class ParamClass
  {
    public ParamClass() {
      // Defaults are site 1, id 0 and offline; the nullable fields stay null until set.
      Site = 1;
      Id = 0;
      Online = false;
    }
    public int Site { get; set; }
    public int Id { get; set; }
    public bool Online { get; set; }

    public string ipAddress { get; set; }
    public int? ipPort { get; set; }
    public string connectionTime { get; set; }
    public int? cardAddChanges { get; set; }
    public int? cardDeletes { get; set; }
    public int? commErrorCount { get; set; }
    public int? errorCount { get; set; }
    public int? pendingAdds { get; set; }
    public int? pendingDeletes { get; set; }
    public int? IntegrationOnline { get; set; }
  }
}
