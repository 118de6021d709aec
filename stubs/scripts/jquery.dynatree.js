/* Stand-in for the dynatree jQuery plugin, which npm does not serve: only what the project's scripts call.
   $(el).dynatree({children: [{title, expand, addClass, children, ...}], checkbox: bool, onActivate: fn(node)})
   draws the nodes as nested lists; $(el).dynatree("getTree").getSelectedNodes() gives the checked nodes.
   A node is {data: the node's data, isSelected()}. */
(function ($) {
    function Node(data) {
        this.data = data;
        this.selected = !!data.select;
    }
    Node.prototype.isSelected = function () { return this.selected; };

    function Tree(element, options) {
        this.options = options;
        this.nodes = [];
        $(element).empty().addClass("dynatree-container").append(this.render(options.children || []));
    }
    Tree.prototype.render = function (children) {
        var tree = this, ul = $("<ul/>");
        $.each(children, function (i, data) {
            var node = new Node(data), li = $("<li/>").appendTo(ul), span = $("<span class='dynatree-node'/>").appendTo(li);
            tree.nodes.push(node);
            var hasChildren = data.children && data.children.length > 0;
            var expander = $("<span class='dynatree-expander'/>").text(hasChildren ? (data.expand ? "\u25be " : "\u25b8 ") : "\u00a0\u00a0").appendTo(span);
            if (tree.options.checkbox && !data.hideCheckbox) {
                $("<input type='checkbox' class='dynatree-checkbox'/>").prop("checked", node.selected).appendTo(span)
                    .change(function () { node.selected = this.checked; });
            }
            $("<a href='#' class='dynatree-title'/>").text(data.title).addClass(data.addClass || "").appendTo(span).click(function (e) {
                e.preventDefault();
                if (tree.options.onActivate) { tree.options.onActivate(node); }
            });
            if (hasChildren) {
                var sub = tree.render(data.children).appendTo(li).toggle(!!data.expand);
                expander.css("cursor", "pointer").click(function () {
                    sub.toggle();
                    expander.text(sub.is(":visible") ? "\u25be " : "\u25b8 ");
                });
            }
        });
        return ul;
    };
    Tree.prototype.getSelectedNodes = function () {
        return $.grep(this.nodes, function (n) { return n.selected; });
    };

    $.fn.dynatree = function (options) {
        if (options === "getTree") {
            return this.data("dynatree");
        }
        return this.each(function () { $(this).data("dynatree", new Tree(this, options)); });
    };
})(jQuery);
