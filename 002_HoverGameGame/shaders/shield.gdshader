// Placeholder: the shield bubble's shader is not in the repository. It draws nothing and
// declares the uniforms CraftVisual sets.
shader_type spatial;
render_mode unshaded, cull_disabled;

uniform vec4 shield_color : source_color;
uniform float charge;
uniform float hit;

void fragment() {
	discard;
}
