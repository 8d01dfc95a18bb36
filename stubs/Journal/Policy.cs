// Stand-in for the product's contextual policy library: roles per (user, context) and a policy evaluator that grants policies to listed roles.
using System.Collections.Generic;
using System.Linq;
using Velletra.Base.Settings;

namespace Velletra.Comm
{
    /// <summary>An immutable set of role names.</summary>
    public class RoleHash
    {
        private readonly SortedSet<string> roles;

        public RoleHash(IEnumerable<string> roles)
        {
            this.roles = new SortedSet<string>(roles ?? Enumerable.Empty<string>());
        }

        public bool Contains(string role) => roles.Contains(role);
    }

    /// <summary>The roles a policy is evaluated against: the organisation role and the room role.</summary>
    public class PolicyContext
    {
        public PolicyContext(RoleHash orgRole, RoleHash roomRole)
        {
            OrgRole = orgRole;
            RoomRole = roomRole;
        }

        public RoleHash OrgRole { get; }
        public RoleHash RoomRole { get; }
    }

    public class PolicyEvaluation
    {
        public PolicyEvaluation(IReadonlySetting<bool> liveValue) { LiveValue = liveValue; }
        public IReadonlySetting<bool> LiveValue { get; }
    }

    public interface IPolicyEvaluator
    {
        PolicyEvaluation EvaluatePolicy(string policyName, IReadonlySetting<PolicyContext> context);
    }

    /// <summary>
    /// Grants a policy when the org or room role of the context holds one of the roles listed for it.
    /// Results are live over the context.
    /// </summary>
    public class RoleListPolicyEvaluator : IPolicyEvaluator
    {
        private readonly Dictionary<string, string[]> rolesByPolicy;

        public RoleListPolicyEvaluator(Dictionary<string, string[]> rolesByPolicy)
        {
            this.rolesByPolicy = new Dictionary<string, string[]>(rolesByPolicy ?? new Dictionary<string, string[]>());
        }

        public PolicyEvaluation EvaluatePolicy(string policyName, IReadonlySetting<PolicyContext> context)
        {
            return new PolicyEvaluation(context.Translating(
                ctx => ctx != null && rolesByPolicy.TryGetValue(policyName, out var roles) && roles != null &&
                            roles.Any(r => (ctx.OrgRole?.Contains(r) ?? false) || (ctx.RoomRole?.Contains(r) ?? false))));
        }
    }

    /// <summary>Holds the roles of each user in each context (an organisation "client" or a room's session id).</summary>
    public class LiveContextualRolesMaintainer
    {
        private readonly Dictionary<(string, string), RoleHash> roles = new Dictionary<(string, string), RoleHash>();

        public void SetRolesForContext(string userId, string context, params string[] roleNames)
        {
            lock (roles) roles[(userId, context)] = new RoleHash(roleNames);
        }

        /// <summary>Unknown users or contexts have no roles (an empty hash, never null).</summary>
        public RoleHash GetRolesForContext(string userId, string context)
        {
            lock (roles) return roles.TryGetValue((userId, context), out var r) ? r : new RoleHash(null);
        }
    }
}
