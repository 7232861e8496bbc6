/*
 * AutoMapper profile that maps ServerModel and the Server entity in both directions by matching
 * member names.
 */
using AutoMapper;

using ExchangeOnlineUtilityWPFGUI.Models;

using ALMERIXData.Entities.Models;

namespace ExchangeOnlineUtilityWPFGUI.Profiles;

public class ServerProfile : Profile
{
    public ServerProfile()
    {
        CreateMap<ServerModel, Server>();
        CreateMap<Server, ServerModel>();
    }
}
