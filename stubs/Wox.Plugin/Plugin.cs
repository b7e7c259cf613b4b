// Stand-in for the Wox launcher's plug-in SDK (the Wox.Plugin package, not served here):
// only the members that the weather plug-in and the launcher stand-in use.
using System;
using System.Collections.Generic;

namespace Wox.Plugin
{
    public interface IPlugin
    {
        void Init(PluginInitContext context);
        List<Result> Query(Query query);
    }

    public class PluginInitContext
    {
    }

    public class Query
    {
        public string Search { get; set; }
    }

    public class Result
    {
        public string Title { get; set; }
        public string SubTitle { get; set; }
        public string IcoPath { get; set; }
        public Func<ActionContext, bool> Action { get; set; }
    }

    public class ActionContext
    {
    }
}
