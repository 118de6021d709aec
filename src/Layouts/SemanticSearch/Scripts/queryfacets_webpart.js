/* QueryFacets web part: the refinements now applied (from the URL fragment) by their term names, each removable;
   with keepFacets, a new query from the search box keeps them. */
(function ($) {
    function show(list) {
        list.empty();
        $.each(SEMANTICSEARCH.getState().r, function (i, r) {
            var ids = [];
            $.each(r.t, function (j, t) {
                var id = SEMANTICSEARCH.termId(SEMANTICSEARCH.tokenValue(t));
                if (ids.indexOf(id) < 0) {
                    ids.push(id);
                }
            });
            SEMANTICSEARCH.call("getTermNamesByIds", { termIds: ids.join(",") }, function (answer) {
                var names = JSON.parse(answer);
                $.each(ids, function (k, id) {
                    var li = $("<li/>").text(names[id] || id).appendTo(list);
                    $("<a href='#' class='grasp_queryfacets_remove'> \u2715</a>").appendTo(li).click(function (e) {
                        e.preventDefault();
                        var values = $.grep($.map(r.t, SEMANTICSEARCH.tokenValue), function (v) { return SEMANTICSEARCH.termId(v) !== id; });
                        SEMANTICSEARCH.refine(r.n, values, r.o);
                    });
                });
            }, list[0]);
        });
    }

    $(function () {
        $(".grasp_queryfacets").each(function () {
            var part = $(this);
            var list = $("<ul class='grasp_queryfacets_list'/>").appendTo(part);
            show(list);
            $(window).on("hashchange", function () { show(list); });

            if (part.children("span").attr("keepFacets") === "True") {
                $("input[name=k]").closest("form").submit(function (e) {
                    e.preventDefault();
                    var state = SEMANTICSEARCH.getState();
                    state.k = $(this).find("input[name=k]").val();
                    window.location.href = window.location.pathname + "?k=" + encodeURIComponent(state.k) + "#Default=" + encodeURIComponent(JSON.stringify(state));
                });
            }
        });
    });
})(window.jquery_queryfacets);
