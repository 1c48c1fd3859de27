using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using Owin;
using PelviVan.Base;

namespace PelviVan.Api
{
    /// <summary>
    /// Start class of the local JSON API that UiThread hosts.
    /// </summary>
    public class UiWebApi
    {
        /// <summary>
        /// Called by WebApp.Start through reflection, so the name and the IAppBuilder parameter
        /// must stay as they are.
        /// </summary>
        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            // Routes come only from the Route attributes below, all under the "api" prefix; no
            // convention routes are mapped.
            config.MapHttpAttributeRoutes();
            // Bound agents are not validated: walking their properties reads FullLogging, which
            // fetches the config.
            config.Services.Clear(typeof(System.Web.Http.Validation.ModelValidatorProvider));
            app.UseWebApi(config);
        }
    }

    [RoutePrefix("api")]
    public class AgentsController : ApiController
    {
        [HttpGet, Route("status")]
        public object GetStatus()
        {
            // Each kind lists whatever its agents' GetStatus returns; an empty map gives an empty
            // list, not a missing key.
            return new Dictionary<string, object>
            {
                {"ad", Common.AdAgents.Values.Select(agent => agent.GetStatus()).ToList()},
                {"cas", Common.CasAgents.Values.Select(agent => agent.GetStatus()).ToList()}
            };
        }

        [HttpPost, Route("ad")]
        public object AddAdAgent(AdAgent adAgent)
        {
            // The store is set up before the agent is visible in the map or saved, so a failing
            // setup leaves nothing behind.
            adAgent.InitializeStore();
            // A name already present is overwritten, so posting the same name again replaces that
            // agent.
            Common.AdAgents[adAgent.Name] = adAgent;
            // Writes the whole map, so the agent is loaded again on the next start.
            Common.SaveAdAgents();
            return adAgent.GetStatus();
        }

        [HttpPut, Route("ad/{name}")]
        public IHttpActionResult ChangeAdAgent(string name, AdAgent changed)
        {
            return WithAgent(Common.AdAgents, name, adAgent =>
            {
                // The stored object is changed in place, so threads holding it see the new values.
                adAgent.Update(changed);
                // The table is named from the token, which may have changed.
                adAgent.InitializeStore();
                return adAgent.GetStatus();
            });
        }

        [HttpDelete, Route("ad/{name}")]
        public IHttpActionResult RemoveAdAgent(string name)
        {
            return WithAgent(Common.AdAgents, name, adAgent =>
            {
                // If the drop throws, the agent is neither removed nor saved and stays listed.
                adAgent.DropStore();
                Common.AdAgents.TryRemove(name, out _);
                Common.SaveAdAgents();
                return adAgent.GetStatus();
            });
        }

        [HttpPost, Route("ad/{name}/sync")]
        public IHttpActionResult Sync(string name)
        {
            return WithAgent(Common.AdAgents, name, adAgent =>
            {
                adAgent.TriggerSync();
                return adAgent.GetStatus();
            });
        }

        [HttpPost, Route("ad/{name}/force")]
        public IHttpActionResult Force(string name)
        {
            return WithAgent(Common.AdAgents, name, adAgent =>
            {
                adAgent.ForceSync();
                return adAgent.GetStatus();
            });
        }

        [HttpPost, Route("ad/{name}/test")]
        public IHttpActionResult TestCredentials(string name, [FromBody] Dictionary<string, string> body)
        {
            // A missing body or a body without "password" passes null to TestCredentials.
            return WithAgent(Common.AdAgents, name, adAgent => new Dictionary<string, bool>
            {
                {"status", adAgent.TestCredentials(body != null && body.ContainsKey("password") ? body["password"] : null)}
            });
        }

        [HttpPost, Route("cas")]
        public object AddCasAgent(CasAgent casAgent)
        {
            casAgent.InitializeStore();
            Common.CasAgents[casAgent.Name] = casAgent;
            Common.SaveCasAgents();
            return casAgent.GetStatus();
        }

        [HttpDelete, Route("cas/{name}")]
        public IHttpActionResult RemoveCasAgent(string name)
        {
            return WithAgent(Common.CasAgents, name, casAgent =>
            {
                casAgent.DropStore();
                Common.CasAgents.TryRemove(name, out _);
                Common.SaveCasAgents();
                // Answers with the name only, unlike the AD removal, which returns the agent's
                // status.
                return new Dictionary<string, string> { {"name", name} };
            });
        }

        /// <summary>
        /// An unknown name gives 404 without running action; otherwise the action's result is sent
        /// with 200.
        /// </summary>
        private IHttpActionResult WithAgent<T>(ConcurrentDictionary<string, T> agents, string name, Func<T, object> action)
        {
            if (!agents.TryGetValue(name, out var agent))
            {
                return NotFound();
            }
            return Ok(action(agent));
        }
    }
}
