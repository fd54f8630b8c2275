/*
 * Hands out one OS user context per tenant for running resolvers. On Windows every call gets a new
 * default context built from the scan arguments. On other systems, the first call for a tenant
 * runs a user-creation script, parses the JSON it prints and caches the new user. Later calls for
 * that tenant return the cached context. The uid and gid of each created user are passed to the
 * next script run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.CommandLineExecution.Abstractions;
using Peldera.Logging.Logger;
using Peldera.Logging.Abstractions.Interfaces;
using Newtonsoft.Json;
using OperatingSystem = Peldera.CommandLineExecution.Utilities.OperatingSystem;

namespace Peldera.SourceResolver.UserManagement
{
    public sealed class UserContextsManager : IUserContextsManager
    {
        private const int MaxUsernameLength = 32;
        private const ushort GroupId = 1001;
        private const ushort MinUserId = 1001;
        private const string GroupName = "resolvers";
        private static readonly IExtendedLogger Logger = LogManager.GetCurrentClassLogger();

        private readonly Func<IUserContext, ICommandLineService> _commandLineServiceFactory;
        
        private readonly Dictionary<string, UserContext> _userContexts = new();
        private ushort _lastUserId = MinUserId;
        private ushort _groupId = GroupId;
        
        public UserContextsManager(Func<IUserContext, ICommandLineService> commandLineServiceFactory)
        {
            _commandLineServiceFactory = commandLineServiceFactory;
        }
        
        public IUserContext GetUserContext(string tenantId, IScanArguments scanArguments)
        {
            if (OperatingSystem.IsWindows())
            {
                return new DefaultUserContext(scanArguments);
            }
            
            // The lock covers both the lookup and the script run, so two calls for a new tenant
            // create only one user and uid values are passed on in order.
            lock (_userContexts)
            {
                if (_userContexts.TryGetValue(tenantId, out UserContext userContext))
                {
                    return userContext;
                }

                // The script runs through a command-line service built for a default context with
                // the same scan arguments, since the tenant user does not exist yet.
                UserContext newUserContext = CreateUserContext(_commandLineServiceFactory(new DefaultUserContext(scanArguments)), scanArguments, tenantId,  _lastUserId, _groupId, GroupName);
                _userContexts.Add(tenantId, newUserContext);
                _lastUserId = newUserContext.UserId;
                _groupId = newUserContext.GroupId;
                
                return newUserContext;
            }
        }

        private static UserContext CreateUserContext(ICommandLineService commandLineService, IScanArguments scanArguments, string tenantId, ushort lastUserId, ushort groupId, string groupName)
        {
            // E.g. tenant "12 ab-c" becomes "u12 ab-c", then "u12abc" once spaces, tabs and
            // hyphens are removed. The regex then drops any character that is not a letter, digit,
            // underscore or dot, and the result is cut to 32 characters.
            string username = (char.IsDigit(tenantId[0]) ? "u" + tenantId : tenantId)
                .Replace(" ", string.Empty)
                .Replace("\t", string.Empty)
                .Replace("-", string.Empty);
            username = Regex.Replace(username, "[^A-Za-z0-9_.]", string.Empty);

            if (username.Length > MaxUsernameLength)
            {
                username = username.Substring(0, MaxUsernameLength);
            }
            
            string command = $"./scripts/create-user.sh {lastUserId} \"{username}\" {groupId} {groupName}";
            ProcessOutput result = commandLineService.ExecuteCommand("./", command);
            Logger.Debug($"Creating user context:{Environment.NewLine}" + result.Output);
            // A non-zero exit code throws UserManagementException with the script's error text,
            // and nothing is cached for the tenant.
            if (result.ExitCode != 0)
            {
                throw new UserManagementException($"Could not create new user for tenant {tenantId}: {result.Error}");
            }

            // Only the first output line that starts with '{' is parsed, so the script may print
            // other lines before it; First throws if there is no such line.
            var userCreationResult =
                JsonConvert.DeserializeObject<UserCreationResult>(result.Output
                    .Split(Environment.NewLine)
                    .Select(line => line.Trim())
                    .First(line => line.StartsWith('{')));
            return new UserContext(userCreationResult.Uid, userCreationResult.Gid, userCreationResult.Username, scanArguments);
        }

        public class UserCreationResult
        {
            
            public ushort Uid { get; set; }
            public ushort Gid { get; set; }    
            public string Username { get; set; }   
        }
    }
}
