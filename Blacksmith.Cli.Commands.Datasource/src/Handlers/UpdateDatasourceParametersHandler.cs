/*
 * Updates one datasource's parameters. It copies each supplied key and value into a JsonObject,
 * reads the active profile's security context, and sends the id and object through
 * UpdateDatasourceAsync. The extracted response is then written for whatever status came back.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Blacksmith.Cli.Core.Abstractions;
using Blacksmith.Cli.Core.Abstractions.Plugins;
using Blacksmith.Cli.Core.Extensions;
using Blacksmith.Cli.Core.Supports.Tools;
using Blacksmith.ServiceClient.Abstractions;

namespace Blacksmith.Cli.Commands.Datasource.Handlers
{
    public class UpdateDatasourceParametersHandler : ICommandHandler
    {
        private readonly string _datasourceId;
        /// <summary>
        /// Keys become JSON property names in the update body.
        /// </summary>
        private readonly Dictionary<string, object> _parameterDictionary;
        private readonly IBlacksmithServiceClient _serviceClient;
        private readonly ILocalStorageService _localStorageService;

        public UpdateDatasourceParametersHandler(IServiceProvider serviceProvider, string datasourceId, Dictionary<string, object> parameterDictionary)
        {
            _localStorageService = serviceProvider.CustomGetService<ILocalStorageService>();
            _serviceClient = serviceProvider.CustomGetService<IBlacksmithServiceClient>();
            _datasourceId = datasourceId;
            _parameterDictionary = parameterDictionary;
        }

        public async Task ExecuteAsync()
        {
            var jsonObject = new JsonObject();

            // Each value is stored as its ToString text, so the number 5 is sent as "5", not as a
            // JSON number.
            foreach (var parameter in _parameterDictionary) jsonObject[parameter.Key] = parameter.Value.ToString();

            var blacksmithContext = await _localStorageService.ReadTenantSecurityContextFile();
            var (_, profileSecurity) = blacksmithContext.GetActive();

            var (statusCode, responseRawMessage) = await _serviceClient.Datasource.Tenant.UpdateDatasourceAsync(profileSecurity.GetProfileContext(), _datasourceId, jsonObject);
            var response = ResponseMessageTool.Extract(statusCode, responseRawMessage, TargetHandlerOperationType.Update);

            // There is no status branch here, so success and failure replies are both reported by
            // WriteResponse.
            response.WriteResponse(statusCode);
        }
    }
}
