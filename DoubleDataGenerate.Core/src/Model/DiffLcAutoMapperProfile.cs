/*
 * Builds one shared AutoMapper mapper that converts the Lc_ diff records, which hold arrays, to
 * and from the Db_ rows, which hold the same arrays as JSON strings. Members with the same name
 * and type are copied as they are.
 */
using AutoMapper;
using Newtonsoft.Json;
using System;

namespace DoubleDataGenerate.Core.Model
{
    public class DiffLcAutoMapperProfile
    {
        public static Mapper Mapper { get; } = new Mapper(new MapperConfiguration(c =>
        {
            // The forward map serialises each double array to JSON text, so {1.5, 2} becomes
            // "[1.5,2.0]". ReverseMap adds the opposite map, and the ForMember calls after it
            // parse that text back into double[].
            c.CreateMap<Lc_DiffData, Db_DiffData>()
                .ForMember(s => s.Datas, opt => opt.MapFrom(s => JsonConvert.SerializeObject(s.Datas)))
                .ForMember(s => s.Datas0, opt => opt.MapFrom(s => JsonConvert.SerializeObject(s.Datas0)))
                .ForMember(s => s.Datas1, opt => opt.MapFrom(s => JsonConvert.SerializeObject(s.Datas1)))
                .ReverseMap()
                .ForMember(s => s.Datas, opt => opt.MapFrom(s => JsonConvert.DeserializeObject<double[]>(s.Datas)))
                .ForMember(s => s.Datas0, opt => opt.MapFrom(s => JsonConvert.DeserializeObject<double[]>(s.Datas0)))
                .ForMember(s => s.Datas1, opt => opt.MapFrom(s => JsonConvert.DeserializeObject<double[]>(s.Datas1)))
                ;

            // Map is an array of Misc.Range values, stored as JSON text and parsed back into
            // Misc.Range[] on the reverse map.
            c.CreateMap<Lc_DiffProfile, Db_DiffProfile>()
            .ForMember(s => s.Map, opt => opt.MapFrom(s => JsonConvert.SerializeObject(s.Map)))
            .ReverseMap()
            .ForMember(s => s.Map, opt => opt.MapFrom(s => JsonConvert.DeserializeObject<Misc.Range[]>(s.Map)))
            ;
        })
        );
    }
}
