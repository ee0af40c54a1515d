using GalneRen.Datos.Escenarios;
using GalneRen.Datos.ExpertosEnEntidades;
using GalneRen.Interfaz.Mensajes;
using GalneRen.Interfaz.ModelosVista.Configuracion;
using GalneRen.Nucleo;
using GalneRen.Nucleo.Modelos;
using GalneRen.Perifericos.Controladores.Checador;
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion.ComponentesPerifericos
{
    public partial class PanelHardwarePerifericos : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the hardware panel from its XAML, so no element exists until
        /// it returns.
        /// </summary>
        public PanelHardwarePerifericos()
        {
            InitializeComponent();
        }
    }
}
