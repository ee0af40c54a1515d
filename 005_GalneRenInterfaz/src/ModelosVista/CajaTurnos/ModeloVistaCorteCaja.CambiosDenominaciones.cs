/*
 * Keeps the cash recount in step with the denomination quantities. The CommunityToolkit.Mvvm
 * generator calls each of these nine hooks after its quantity property takes a new value, and each
 * hook calls ActualizarConteoBilletes.
 */
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos;

/// <summary>
/// MVVM de la vista Cortes de caja.
/// </summary>
public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// The new value passed in goes unused. The same recount runs whichever denomination changed,
    /// so one edit triggers one recount.
    /// </summary>
    partial void OnCant1000Changed(int value) => ActualizarConteoBilletes();

    partial void OnCant500Changed(int value) => ActualizarConteoBilletes();

    partial void OnCant200Changed(int value) => ActualizarConteoBilletes();

    partial void OnCant100Changed(int value) => ActualizarConteoBilletes();

    partial void OnCant50Changed(int value) => ActualizarConteoBilletes();

    partial void OnCant20Changed(int value) => ActualizarConteoBilletes();

    partial void OnCant10Changed(int value) => ActualizarConteoBilletes();

    partial void OnCant5Changed(int value) => ActualizarConteoBilletes();

    /// <summary>
    /// Two is the smallest denomination handled here. Any new quantity property only takes part in
    /// the recount if it gets a hook like these.
    /// </summary>
    partial void OnCant2Changed(int value) => ActualizarConteoBilletes();
}
