using System;
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Servicio de administración de temas (Claro/Oscuro) multiplataforma.
/// </summary>
public interface IServicioTema
{
    /// <summary>
    /// Obtiene el nombre del tema actualmente aplicado ("Claro" o "Oscuro").
    /// </summary>
    string TemaActual { get; }

    /// <summary>
    /// Obtiene un valor indicando si el tema oscuro está activo.
    /// </summary>
    bool EsTemaOscuro { get; }

    /// <summary>
    /// Evento que avisa cuando el tema ha cambiado.
    /// </summary>
    event Action<string> TemaCambiado;

    /// <summary>
    /// Aplica un tema específico ("Claro" o "Oscuro").
    /// </summary>
    /// <param name="tema">Nombre del tema a aplicar.</param>
    void AplicarTema(string tema);

    /// <summary>
    /// Alterna entre el tema Claro y Oscuro.
    /// </summary>
    void AlternarTema();

    /// <summary>
    /// Carga desde la base de datos la preferencia de tema guardada para la caja local.
    /// </summary>
    Task CargarTemaGuardadoAsync(string? negocioId = null, string? cajaId = null);

    /// <summary>
    /// Guarda la preferencia de tema en la base de datos local para la caja actual.
    /// </summary>
    Task GuardarPreferenciaTemaAsync(string negocioId, string tema, string? cajaId = null);
}
