/*
 * Carries a command's parameter object together with routing fields, and dispatches it to a typed
 * handler. Setting Params records the value's full type name in MessageType, and HandleCommand
 * uses that name as the lookup key into a process-wide map filled by RegisterType. A handler
 * therefore fires only when it was registered under that exact type name. The stored parameters
 * are converted to the registered type by a JSON round trip before the handler is called.
 */
using Newtonsoft.Json;
using PrilaRio.Data;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Jalvaro.Integration
{
  public class CmdMessage
  {
    private object _params;
    public CmdMessage() 
    {
      Expires = DateTime.Now.AddHours(1);
    }
    /// <summary>
    /// The Parameter Type Name is set when the Paramters are assigned, so this
    /// must be set.
    /// </summary>
    public object Params { get => _params;
      set 
      {
        _params = value;
        // Params must not be null, because GetType on a null value throws NullReferenceException.
        MessageType = _params.GetType().FullName;
      }
    }

    public string MessageType { get; set; }

    public DateTime Expires { get; set; }

    public int Station { get; set; }

    public int Tag { get; set; }

    /// <summary>
    /// Compares against local time, so with the constructor's default this turns true one hour
    /// after creation.
    /// </summary>
    public bool IsExpired => Expires.CompareTo(DateTime.Now) < 0;
  }

  public static class CommandDispatcher
  {
    public delegate void Handler(object val);

    public delegate void Handler<in T>(T val);

    private static readonly ConcurrentDictionary<string, CommandMapping> CommandMappings = new ConcurrentDictionary<string, CommandMapping>();
    public class CommandMapping
    {
      public Type ParamType { get; set; }

      public Handler Method { get; set; }
    }

    public static void RegisterType<T>(string cmdName, Handler<T> handler) {
      // The cast cannot fail when called from HandleCommand, which first deserializes the value to
      // typeof(T).
      Handler callHandler = delegate (object p) { handler((T)p); };

      var mapping = new CommandMapping
      {
        ParamType = typeof(T),
        Method = callHandler
      };
      // Registering the same name again replaces the earlier mapping, so the last registration
      // wins.
      if (!CommandMappings.ContainsKey(cmdName)) {
        CommandMappings.TryAdd(cmdName, mapping);
      }
      else {
        CommandMappings[cmdName] = mapping;
      }
    }

    public static bool HandleCommand(CmdMessage msg)
    {
      var result = false;
      CommandMapping cmdMap = GetCommandMapping(msg.MessageType);
      if (cmdMap != null) {
        // Serializing and reading back turns whatever Params holds, such as a generic JSON object
        // tree, into an instance of the registered type.
        object parms = JsonConvert.DeserializeObject(JsonConvert.SerializeObject(msg.Params), cmdMap.ParamType);
        if (cmdMap.Method != null) {
          cmdMap.Method(parms);
          result = true;
        }
      }
      // False when no mapping matches; exceptions from deserialization or the handler pass to the
      // caller.
      return result;
    }

    private static CommandMapping GetCommandMapping(string cmdName)
    {
      CommandMappings.TryGetValue(cmdName, out var cmd);
      return cmd;
    }
  }
}
