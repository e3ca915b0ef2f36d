namespace QuasaVo.Core.Models;
