using AutoMapper;

using ExchangeOnlineUtilityWPFGUI.Models;

using BrinoRia.Interfaces;

using ALMERIXData.Entities.Models;

namespace ExchangeOnlineUtilityWPFGUI.Profiles;

/// <summary>
/// Mapping a UserModel onto a User ignores Id, so the entity keeps its own key. Reading a User back
/// always sets PIN to empty and IsSelected to false, so no PIN comes from the entity and no loaded
/// row starts selected.
/// </summary>
public class UserProfile : Profile
{
    public UserProfile()
    {
        // Map the user model to the Database User Entity
        _ = CreateMap<UserModel, User>()
            .ForMember(dest => dest.Id, opt => opt.Ignore());

        // Map the Database User Entity to the User Model
        _ = CreateMap<User, UserModel>()
          .ForMember(dest => dest.PIN, src => src.MapFrom(_ => string.Empty))
          .ForMember(dest => dest.IsSelected, src => src.MapFrom(_ => false));

        // Map Registered User library Object to a Database User Entity
        _ = CreateMap<RegisteredUser, User>()
            .ForMember(dest => dest.EmailAddress, src => src.MapFrom(src => src.email))
            .ForMember(dest => dest.FirstName, src => src.MapFrom(src => src.firstName))
            .ForMember(dest => dest.LastName, src => src.MapFrom(src => src.lastName))
            .ForMember(dest => dest.PINHash, src => src.MapFrom(src => src.hashPIN));

        // map the registered user library object to the userModel class
        _ = CreateMap<RegisteredUser, UserModel>()
            .ForMember(dest => dest.EmailAddress, src => src.MapFrom(src => src.email))
            .ForMember(dest => dest.FirstName, src => src.MapFrom(src => src.firstName))
            .ForMember(dest => dest.LastName, src => src.MapFrom(src => src.lastName))
            .ForMember(dest => dest.PIN, src => src.MapFrom(src => src.PIN))
            .ForMember(dest => dest.PINHash, src => src.MapFrom(src => src.hashPIN));
    }
}
