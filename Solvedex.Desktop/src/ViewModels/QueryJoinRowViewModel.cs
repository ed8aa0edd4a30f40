/*
 * Wraps one QueryJoin for the assistant with a display title and subtitle, a join-kind picker and
 * a remove command. Changing the picker writes the kind straight into the Join object, so the join
 * is edited in place. Removal is handed to the owner's callback, which receives this row.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Solvedex.Application.Utilities.Queries;
namespace Solvedex.Desktop.ViewModels
{
    /// <summary>Un salto del asistente, con su vínculo.</summary>
    public partial class QueryJoinRowViewModel : ObservableObject
    {
        public QueryJoinRowViewModel(QueryJoin join, string title, string subtitle, Action<QueryJoinRowViewModel> remove)
        {
            Join = join;
            Title = title;
            Subtitle = subtitle;
            // First throws if join.Kind has no matching entry in KindOptions. The backing field is
            // assigned directly, so OnSelectedKindChanged does not run during construction.
            selectedKind = KindOptions.First(k => k.Kind == join.Kind);
            RemoveCommand = new RelayCommand(() => remove(this));
        }

        public QueryJoin Join { get; }

        /// <summary>La tabla y el alias que une, por ejemplo "Productos · p".</summary>
        public string Title { get; }

        /// <summary>Cómo se une, por ejemplo "p.proId = d.papId".</summary>
        public string Subtitle { get; }

        public IRelayCommand RemoveCommand { get; }

        /// <summary>
        /// Instance accessor so bindings can reach the shared static list.
        /// </summary>
        public IReadOnlyList<QueryJoinKindOption> Kinds => KindOptions;

        public static IReadOnlyList<QueryJoinKindOption> KindOptions { get; } =
        [
            new(JoinKind.Left, "Todas las filas, aunque no coincidan"),
            new(JoinKind.Inner, "Solo las que coinciden"),
        ];

        [ObservableProperty]
        private QueryJoinKindOption selectedKind;

        partial void OnSelectedKindChanged(QueryJoinKindOption value) => Join.Kind = value.Kind;
    }
}
