namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
}
