/*
 * Records that pair a finger with its display name, or with captured byte-array samples and an
 * alias.
 */
using System.Collections.Generic;
using GalneRen.Nucleo.Dominio.Enumeraciones;
namespace GalneRen.Interfaz.ModelosVista.Organizacion;
public record OpcionDedoMano(DedoMano Dedo, string Nombre);
public record HuellaPendienteNuevoUsuario(DedoMano Dedo, List<byte[]> Muestras, string Alias);
