/* StaticTermTree web part: for each tree, the configured term set with the result counts of the page's query and
   refinements; terms without results can be hidden. Clicking a term refines the page by its property. */
(function ($) {
    function load(tree) {
        var span = tree.children("span").first();
        var attr = function (name) { return span.attr(name) || ""; };
        var aggregate = attr("aggregateresultcount") === "True";
        var loader = $("#ajax_loader_" + tree.attr("id")).show();
        SEMANTICSEARCH.call("getStaticTree", { termStoreId: attr("termstores"), termSetId: attr("termsets") }, function (treeAnswer) {
            SEMANTICSEARCH.call("getTermFrequenciesRefinerQuery", {
                searchtext: $.url().param("k") || "", fragmentURL: window.location.hash, numOfResults: attr("resultlimit"), propertyId: attr("property"),
                resultSourceId: attr("resultsource"), extraQueryConstraints: attr("extraqueryconstraint"), aggregateResultCount: aggregate
            }, function (countAnswer) {
                loader.hide();
                var counts = {};
                $.each(JSON.parse(countAnswer || "[]"), function (i, x) { counts[x.id] = x.frequency; });
                function convert(nodes) {
                    return $.grep($.map(nodes || [], function (node) {
                        var count = counts[node.termGuid] || 0;
                        node.children = convert(node.children);
                        node.title = node.title + (attr("showResultCount") === "True" ? " (" + count + ")" : "");
                        node.expand = attr("expandtree") === "True";
                        return node;
                    }), function (node) {
                        return attr("hideTerms") !== "True" || (counts[node.termGuid] || 0) > 0 || node.children.length > 0;
                    });
                }
                var target = tree.find(".grasp_static_tree_nodes");
                if (target.length === 0) {
                    target = $("<div class='grasp_static_tree_nodes'/>").appendTo(tree);
                }
                target.dynatree({
                    children: convert(JSON.parse(treeAnswer).children),
                    onActivate: function (node) {
                        var values = ["GP0|#" + node.data.termGuid];
                        if (aggregate) {
                            values.push("GPP|#" + node.data.termGuid);
                        }
                        SEMANTICSEARCH.refine(attr("property"), values, "or");
                    }
                });
            }, tree[0]);
        }, tree[0]);
    }

    $(function () {
        $(".grasp_static_tree").each(function () {
            var tree = $(this);
            load(tree);
            $(window).on("hashchange", function () { load(tree); });
        });
    });
})(window.jquery_statictree);
